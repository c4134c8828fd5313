/*
 * Pairs a ticket paper value with its display text for a selection list.
 */
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Settings;

public record PaperOption(TicketPaper Value, string Display);
