/*
 * Promotion notice steps with fixed numbers; Nothing is the zero default.
 */
namespace WeldeRia.Domain.Licensing;

public enum PromotionNoticeStep
{
    Nothing = 0,
    Show = 1,
    RecordAsSeen = 2,
}
