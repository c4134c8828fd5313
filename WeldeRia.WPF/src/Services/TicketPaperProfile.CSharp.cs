/*
 * Pairs a ticket paper size with the label shown for choosing it.
 */
namespace WeldeRia.WPF.Services;

public sealed record TicketFormatChoice(TicketPaper Paper, string Label);
