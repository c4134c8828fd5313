/*
 * Two What's New audiences with fixed numbers, Upgrade being the zero default.
 */
namespace WeldeRia.Domain.Updates;

public enum WhatsNewAudience
{
    Upgrade = 0,
    NewInstall = 1,
}
