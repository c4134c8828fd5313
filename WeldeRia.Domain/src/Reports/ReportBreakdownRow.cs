namespace WeldeRia.Domain.Reports;

/// <summary>
/// One line of a figure's breakdown, such as "Descuentos  -S/ 10.00"; the total line closes the list.
/// </summary>
/// <param name="Label">What the line counts.</param>
/// <param name="Value">The figure, already written.</param>
/// <param name="IsTotal">True for the line the others add up to.</param>
public sealed record ReportBreakdownRow(string Label, string Value, bool IsTotal = false);

/// <summary>
/// One row of the report's summary table. Number is the bare figure for a spreadsheet cell (a
/// percentage as a whole number, 25 for 25 %); null when the row has no figure and shows only Text.
/// </summary>
public sealed record ReportSummaryRow(string Label, string Text, decimal? Number, ReportFigureKind Kind, bool IsTotal = false);
