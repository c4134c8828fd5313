using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using WeldeRia.Domain.Reports;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Text;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Queries.Reports;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Reports;

/// <summary>
///     The sales report. The period buttons at the top choose the range — some are free, the rest need Pro and
///     the custom one opens its own range.
///     A cost figure nobody recorded says so, instead of standing as a zero.
/// </summary>
public partial class SalesReportViewModel : ObservableObject, IDisposable, IViewModel
{
    private readonly SalesReportQuery _query;
    private readonly SettingsStore _settingsStore;
    private readonly LicenseStore _licenseStore;
    private readonly UserSessionStore _session;
    private readonly UserQuery _userQuery;
    private readonly DialogService _dialogService;
    private readonly ExcelExportService _excelExportService;
    private readonly PdfExportService _pdfExportService;

    private CancellationTokenSource? _loading;
    private SalesReportInput? _currentInput;
    private SalesReportInput? _previousInput;
    private SalesReportResult? _report;
    private SalesReportResult? _previous;
    private ReportRange? _range;
    private ReportRange? _previousRange;
    private ReportGranularity _granularity;
    private UserDirectory _users = UserDirectory.Empty;
    private bool _ready;
    private bool _offeringGroupings;

    /// <summary>The period buttons at the top — one per rendition, in the order they read.</summary>
    public ObservableCollection<ReportPeriodOption> Periods { get; } = [];

    /// <summary>The cards the period's figures are read off — one per figure.</summary>
    public ObservableCollection<ReportCard> Cards { get; } = [];

    /// <summary>True with the Pro license — the profit cards unlock with it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsProfit))]
    private bool isProVersion;

    /// <summary>The period on. Custom needs its two days.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private ReportPeriodKind selectedPeriod;

    /// <summary>The first day of the range the user chose. <see cref="ReloadCustomAsync" /> picks this up.</summary>
    [ObservableProperty]
    private DateTime? customFrom;

    /// <summary>The last day of the range the user chose.</summary>
    [ObservableProperty]
    private DateTime? customTo;

    /// <summary>True when the period on has nothing sold on it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowsContent))]
    private bool isEmpty;

    /// <summary>True while the figures are being read off the database.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowsContent))]
    private bool isLoading = true;

    /// <summary>The graph's points and its two lines.</summary>
    [ObservableProperty]
    private ReportChartData chart = ReportChartData.Empty;

    /// <summary>The graph's own heading.</summary>
    [ObservableProperty]
    private string chartTitle = string.Empty;

    /// <summary>True to lay the previous period's points over the graph.</summary>
    [ObservableProperty]
    private bool comparePrevious;

    /// <summary>Whether the graph is drawn as bars or as a line.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBarChart))]
    [NotifyPropertyChangedFor(nameof(IsLineChart))]
    private ReportChartKind chartKind;

    /// <summary>The captions of the lines, over the legend.</summary>
    [ObservableProperty]
    private string currentLegend = string.Empty;

    [ObservableProperty]
    private string previousLegend = string.Empty;

    /// <summary>The rows-by choice. <see cref="ShowsGrouping" /> hides the radios when there is only the one to choose.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsGrouping))]
    private IReadOnlyList<ReportGroupingOption> groupings = [];

    /// <summary>The rows-by the user picked — switching it rebuilds the report on the figures already read.</summary>
    [ObservableProperty]
    private ReportGroupingOption? selectedGrouping;

    /// <summary>The rows table's own heading and the heading of the column the row label sits in — both read off the grouping, so the table tells what the rows are grouped by.</summary>
    [ObservableProperty]
    private string rowsTitle = SalesReportText.RowsTitle(ReportGranularity.Day);

    [ObservableProperty]
    private string rowHeader = SalesReportText.RowHeader(ReportGranularity.Day);

    /// <summary>
    ///     The rows the sales are grouped by, held pre-formatted.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ReportBucketRowView> rows = [];

    /// <summary>The product ranking.</summary>
    [ObservableProperty]
    private IReadOnlyList<ReportItemRowView> products = [];

    /// <summary>The category ranking.</summary>
    [ObservableProperty]
    private IReadOnlyList<ReportItemRowView> categories = [];

    /// <summary>Per payment method.</summary>
    [ObservableProperty]
    private IReadOnlyList<ReportMethodRowView> methods = [];

    /// <summary>
    ///     Per cashier. Only when the store has cashiers — otherwise the breakdown is this report over again.
    ///     Always all of them, the owner included.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ReportUserRowView> users = [];

    public SalesReportViewModel(
        SalesReportQuery query,
        SettingsStore settingsStore,
        LicenseStore licenseStore,
        UserSessionStore session,
        UserQuery userQuery,
        DialogService dialogService,
        ExcelExportService excelExportService,
        PdfExportService pdfExportService)
    {
        _query = query;
        _settingsStore = settingsStore;
        _licenseStore = licenseStore;
        _session = session;
        _userQuery = userQuery;
        _dialogService = dialogService;
        _excelExportService = excelExportService;
        _pdfExportService = pdfExportService;

        // Read once at construction, so a permission change in the session only takes effect on a
        // new instance.
        CanViewCost = session.Allows(UserPermissions.ViewCost);
        ShowsUsers = session.HasCashiers;

        foreach (var kind in ReportPeriods.All)
            Periods.Add(new ReportPeriodOption(kind));

        FreePeriods = Periods.Where(option => ReportPeriods.IsFree(option.Kind)).ToList();
        ProPeriods = Periods.Where(option => !ReportPeriods.IsFree(option.Kind)).ToList();

        foreach (var metric in Enum.GetValues<ReportMetric>())
            Cards.Add(new ReportCard(metric));

        // Last week, to today — the first figure the custom period opens on.
        customFrom = DateTime.Today.AddDays(-6);
        customTo = DateTime.Today;

        ApplyLicense();
        SelectPeriodOption(ReportPeriodKind.Today);
        SelectCard(ReportMetric.NetSales);

        _licenseStore.LicenseChanged += OnLicenseChanged;
    }

    public string Title => "Reporte de ventas";

    public string EmptyText => "No hay ventas en este período.";

    /// <summary>The period buttons the free version shows.</summary>
    public IReadOnlyList<ReportPeriodOption> FreePeriods { get; }

    /// <summary>The period buttons only Pro unlocks.</summary>
    public IReadOnlyList<ReportPeriodOption> ProPeriods { get; }

    /// <summary>Profit and margin are the store's cost — a user the owner withheld it from never sees them standing as the real figure.</summary>
    public bool CanViewCost { get; }

    /// <summary>A single cashier's breakdown is this report over again.</summary>
    public bool ShowsUsers { get; }

    /// <summary>The profit cards and the profit breakdown in the tables.</summary>
    public bool ShowsProfit => IsProVersion && CanViewCost;

    /// <summary>True when the custom period is the one on — the range below it shows.</summary>
    public bool IsCustom => SelectedPeriod == ReportPeriodKind.Custom;

    public bool ShowsEmpty => !IsLoading && IsEmpty;

    public bool ShowsContent => !IsLoading && !IsEmpty;

    public bool IsBarChart
    {
        get => ChartKind == ReportChartKind.Bars;
        set
        {
            if (value)
            {
                ChartKind = ReportChartKind.Bars;
            }
        }
    }

    public bool IsLineChart
    {
        get => ChartKind == ReportChartKind.Lines;
        set
        {
            if (value)
            {
                ChartKind = ReportChartKind.Lines;
            }
        }
    }

    /// <summary>There is more than one rows-by to choose — otherwise there is nothing to choose and nothing to show.</summary>
    public bool ShowsGrouping => Groupings.Count > 1;

    private string Currency => _settingsStore.CurrencySymbol;

    private static DateTimeDisplay Dates => DateTimeDisplayService.Current;

    /// <summary>
    ///     Reloaded every time the report is opened or reopened — the signed-in user can be switched, and their
    ///     permissions with them, and the report has to follow them.
    /// </summary>
    public async Task RefreshViewModelAsync()
    {
        // Users are read before the first load so the cashier table can show names; a failure
        // there is logged and the report still loads.
        await LoadUsersAsync();

        _ready = true;
        await LoadAsync();
    }

    public void Dispose()
    {
        _licenseStore.LicenseChanged -= OnLicenseChanged;
        // Cancelling here stops an in-flight load from writing into a disposed view model.
        _loading?.Cancel();
    }

    [RelayCommand]
    private async Task SelectPeriod(ReportPeriodOption? option)
    {
        if (option is null || option.Kind == SelectedPeriod)
        {
            return;
        }

        if (!ReportPeriods.IsFree(option.Kind) && !_licenseStore.IsProVersion)
        {
            await _dialogService.ShowFunctionProLockedDialog();
            return;
        }

        SelectPeriodOption(option.Kind);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SelectMetric(ReportCard? card)
    {
        if (card is null || card.IsSelected)
        {
            return;
        }

        if (card.IsLocked)
        {
            await _dialogService.ShowFunctionProLockedDialog();
            return;
        }

        SelectCard(card.Metric);
        DrawChart();
    }

    private async Task ReloadCustomAsync()
    {
        // Reloads only while Custom is selected and both days are set; clearing either date leaves
        // the figures already shown in place.
        if (IsCustom && CustomFrom.HasValue && CustomTo.HasValue)
        {
            await LoadAsync();
        }
    }

    partial void OnCustomFromChanged(DateTime? value)
    {
        // Fire-and-forget: errors are handled inside LoadAsync, and a date picked while the load
        // is running supersedes it through cancellation.
        _ = ReloadCustomAsync();
    }

    partial void OnCustomToChanged(DateTime? value)
    {
        _ = ReloadCustomAsync();
    }

    partial void OnComparePreviousChanged(bool value)
    {
        DrawChart();
    }

    partial void OnChartKindChanged(ReportChartKind value)
    {
        DrawChart();
    }

    partial void OnSelectedGroupingChanged(ReportGroupingOption? value)
    {
        // Also ignored when the choice equals the current granularity, which happens when
        // OfferGroupings reselects the grouping just loaded.
        if (_offeringGroupings || value is null || value.Granularity == _granularity)
        {
            return;
        }

        // Only the bucketing changes here; the inputs already read are rebuilt in memory with no
        // new database query.
        _granularity = value.Granularity;
        BuildReports();
        ShowFigures();
    }

    private void SelectPeriodOption(ReportPeriodKind kind)
    {
        SelectedPeriod = kind;

        foreach (var option in Periods)
            option.IsSelected = option.Kind == kind;
    }

    private void SelectCard(ReportMetric metric)
    {
        foreach (var card in Cards)
            card.IsSelected = card.Metric == metric;
    }

    private ReportMetric ChartedMetric => Cards.FirstOrDefault(card => card.IsSelected)?.Metric ?? ReportMetric.NetSales;

    private void OnLicenseChanged()
    {
        // The license event may arrive off the UI thread; the observable properties and
        // collections are only touched through the dispatcher.
        _ = Application.Current?.Dispatcher.Invoke(async () =>
        {
            ApplyLicense();

            // Losing the license while a Pro period is open falls back to the day — and we have to reload,
            // the figures were read for the old period and must not stand under the day's heading.
            if (!ReportPeriods.IsFree(SelectedPeriod) && !IsProVersion)
            {
                SelectPeriodOption(ReportPeriodKind.Today);
                await LoadAsync();
                return;
            }

            ShowFigures();
        });
    }

    private void ApplyLicense()
    {
        IsProVersion = _licenseStore.IsProVersion;

        foreach (var option in Periods)
        {
            option.IsLocked = !IsProVersion && !ReportPeriods.IsFree(option.Kind);
            // Without Pro the button strip splits into two groups, so the first Pro button and the
            // last free button get rounded ends of their own.
            option.IsFirst = option == Periods[0] || (!IsProVersion && option == ProPeriods[0]);
            option.IsLast = option == Periods[^1] || (!IsProVersion && option == FreePeriods[^1]);
        }

        // Profit and margin hide entirely without the cost permission, and show but stay locked
        // without Pro.
        foreach (var card in Cards.Where(card => card.Metric is ReportMetric.Profit or ReportMetric.Margin))
        {
            card.IsVisible = CanViewCost;
            card.IsLocked = !IsProVersion;
        }

        // The figure on must stay visible, and only unlocked — a locked figure has no graph, and the
        // chart card says what to do about it where the graph is.
        var selected = Cards.FirstOrDefault(card => card.IsSelected);

        // Falls back to Sales when the selected figure has just become locked or hidden, so the
        // chart never plots a figure the user may not see.
        if (selected is not null && (selected.IsLocked || !selected.IsVisible))
        {
            SelectCard(ReportMetric.NetSales);
        }
    }

    private async Task LoadUsersAsync()
    {
        if (!ShowsUsers)
        {
            return;
        }

        try
        {
            var snapshot = await _userQuery.GetAsync();

            // The owner goes first in the directory so their sales resolve to a name alongside the
            // cashiers'.
            _users = new UserDirectory(snapshot.Owner is null
                ? snapshot.Cashiers
                : snapshot.Cashiers.Prepend(snapshot.Owner));
        }
        catch (Exception ex)
        {
            // The tables still read the cashier's id back — the report does not depend on the names read.
            Log.Warning(ex, "Could not read the users for the sales report");
        }
    }

    private async Task LoadAsync()
    {
        // Nothing loads until RefreshViewModelAsync has read the users; the constructor and the
        // custom-date setters fire before that and are dropped here.
        if (!_ready)
        {
            return;
        }

        // Cancelling the earlier load first means only the newest request may write results; an
        // older load that finishes late finds its token cancelled and returns without touching the
        // fields.
        _loading?.Cancel();
        var loading = new CancellationTokenSource();
        _loading = loading;
        IsLoading = true;

        try
        {
            // Today is read here, while the report is read — the period keeps the day it was loaded on.
            var now = DateTime.Now;
            var kind = SelectedPeriod;
            // The range is computed from a single captured clock reading, so the period, its
            // predecessor and the grouping all agree even if midnight passes during the awaits.
            var range = ReportPeriods.RangeOf(kind, now, CustomFrom, CustomTo);
            var previousRange = ReportPeriods.PreviousOf(kind, range);
            var granularity = ReportPeriods.GranularityOf(kind, range);

            // Two reads — the period on and the one before it, on the same grouping.
            var current = await _query.LoadAsync(range, granularity, cancellationToken: loading.Token);
            var previous = await _query.LoadAsync(previousRange, granularity, cancellationToken: loading.Token);

            // The query may complete without observing the token, so the check is repeated here
            // before any field is overwritten with figures for a period no longer selected.
            if (loading.IsCancellationRequested)
            {
                return;
            }

            // All six fields are assigned together after both reads succeed, so BuildReports and
            // DrawChart never mix the range of one load with the figures of another.
            _range = range;
            _previousRange = previousRange;
            _granularity = granularity;
            _currentInput = current;
            _previousInput = previous;

            // The grouping list is replaced before the reports are built, and the guard flag set
            // inside stops OnSelectedGroupingChanged from rebuilding on a half-filled selection.
            OfferGroupings(ReportPeriods.GroupingsOf(kind, range), granularity);

            BuildReports();
            ShowFigures();
        }
        catch (OperationCanceledException)
        {
            // The period was switched before this one finished — its figures no longer match the period
            // on screen and must not draw over the ones that replaced them.
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not load the sales report");
            _ = MessageBox.Show($"No se pudo cargar el reporte de ventas:\n{ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the load that is still current clears the spinner; a superseded load reaching
            // its finally block must not hide the indicator while its replacement is still
            // reading.
            if (_loading == loading)
            {
                IsLoading = false;
            }
        }
    }

    private void OfferGroupings(IReadOnlyList<ReportGranularity> offered, ReportGranularity opening)
    {
        // While this flag is set, the SelectedGrouping change raised by repopulating the list is
        // ignored; the caller builds the reports itself right afterwards.
        _offeringGroupings = true;

        try
        {
            Groupings = offered
                .Select(granularity => new ReportGroupingOption(granularity, SalesReportText.Grouping(granularity)))
                .ToList();

            SelectedGrouping = Groupings.FirstOrDefault(option => option.Granularity == opening);
        }
        finally
        {
            _offeringGroupings = false;
        }
    }

    private void BuildReports()
    {
        if (_currentInput is null || _previousInput is null)
        {
            return;
        }

        // Both periods are rebuilt on the same granularity, so the previous period's buckets line
        // up point for point with the current ones on the chart.
        _report = SalesReport.Build(_currentInput with { Granularity = _granularity });
        _previous = SalesReport.Build(_previousInput with { Granularity = _granularity });
    }

    private void ShowFigures()
    {
        if (_report is null || _previous is null || _previousRange is null)
        {
            return;
        }

        var now = _report.Totals;
        var previous = _previous.Totals;
        var previousPeriod = ReportPeriods.Describe(SelectedPeriod, _previousRange, Dates);
        var hadSales = !previous.IsEmpty;

        IsEmpty = now.IsEmpty;

        ShowCard(ReportMetric.NetSales, now.NetSales, previous.NetSales, previousPeriod, hadSales, card =>
        {
            card.TitleHelp = SalesReportText.NetSalesHelpFor(now, Currency);
            card.Breakdown = SalesReportText.NetSalesBreakdown(now, Currency);
            card.Note = SalesReportText.GrossSales(now, Currency);
        });

        ShowCard(ReportMetric.SalesCount, now.SalesCount, previous.SalesCount, previousPeriod, hadSales, card =>
        {
            // The note prints only when the period has something to show — a period without a single
            // annulled sale states no zero next to the count.
            card.Note = SalesReportText.Annulled(now, Currency);
            card.NoteToolTip = card.Note is null ? null : SalesReportText.AnnulledToolTip(now, Currency, Dates);
        });

        ShowCard(ReportMetric.AverageSale, now.AverageSale, previous.AverageSale, previousPeriod, hadSales,
            card => card.BreakdownText = now.SalesCount > 0 ? SalesReportText.AverageSaleBreakdown(now, Currency) : null);

        ShowCard(ReportMetric.Profit, now.Profit, previous.Profit, previousPeriod, hadSales, card =>
        {
            card.Breakdown = SalesReportText.ProfitBreakdown(now, Currency);

            // A locked card has no cost at its back to read, so it says nothing about missing cost.
            card.Note = card.IsLocked ? null : SalesReportText.Uncosted(now, Currency);
            card.NoteHasHelp = card.Note is not null;
        });

        // Never compared — a margin is not a sum to double, and the previous one sits in the breakdown text.
        var margin = Cards.Single(card => card.Metric == ReportMetric.Margin);
        // Margin is set apart from ShowCard: it gets no change arrow, and the previous margin
        // appears only in the breakdown text.
        margin.Value = SalesReportText.Value(ReportMetric.Margin, now.Margin, Currency);
        margin.Change = string.Empty;
        margin.Direction = ReportChangeDirection.None;
        margin.ChangeToolTip = null;
        margin.Breakdown = now.Margin is null ? null : SalesReportText.MarginBreakdown(now, Currency);
        margin.BreakdownText = SalesReportText.MarginToolTip(previous.Margin);
        margin.TitleHelp = SalesReportText.MarginHelp(now, Currency);

        Products = _report.Products.Select(ItemRow).ToList();
        Categories = _report.Categories.Select(ItemRow).ToList();

        Methods = _report.Methods
            .Select(row => new ReportMethodRowView(row.Method, Count(row.SalesCount),
                SalesReportText.Money(row.Amount, Currency), row.SalesCount, row.Amount))
            .ToList();

        Users = _report.Users
            .Select(row =>
            {
                var label = _users.Describe(row.UserId);
                var count = Count(row.SalesCount);
                var net = SalesReportText.Money(row.NetSales, Currency);
                var average = row.AverageSale is { } value ? SalesReportText.Money(value, Currency) : "—";

                return new ReportUserRowView(label, count, net, average,
                    row.SalesCount, row.NetSales, row.AverageSale);
            })
            .ToList();

        RowsTitle = SalesReportText.RowsTitle(_granularity);
        RowHeader = SalesReportText.RowHeader(_granularity);

        Rows = _report.Buckets
            .Where(bucket => bucket.HasMovement)
            .Select(bucket =>
            {
                var period = SalesReportText.BucketLabel(bucket.Start, _granularity, Dates);
                var count = Count(bucket.SalesCount);
                var net = SalesReportText.Money(bucket.NetSales, Currency);
                var average = bucket.AverageSale is { } value ? SalesReportText.Money(value, Currency) : "—";
                var profit = SalesReportText.Money(bucket.Profit, Currency);
                var margin = bucket.Margin is { } share ? SalesReportText.Percent(share) : "—";

                return new ReportBucketRowView(period, count, net, average, profit, margin,
                    bucket.Start, bucket.SalesCount, bucket.NetSales, bucket.AverageSale, bucket.Profit, bucket.Margin,
                    SalesReportText.NetSalesBreakdown(bucket, Currency),
                    SalesReportText.ProfitBreakdown(bucket, Currency));
            })
            .ToList();

        DrawChart();
    }

    private void ShowCard(ReportMetric metric, decimal? value, decimal? previousValue,
        string previousPeriod, bool hadSales, Action<ReportCard> details)
    {
        var card = Cards.Single(c => c.Metric == metric);

        // Every optional field is cleared before the details callback runs, so text left from the
        // previous load never survives on a card whose callback does not set it.
        card.Value = SalesReportText.Value(metric, value, Currency);
        card.TitleHelp = null;
        card.Breakdown = null;
        card.BreakdownText = null;
        card.Note = null;
        card.NoteToolTip = null;
        card.NoteHasHelp = false;

        // A missing figure on either side counts as zero, so a period with no average sale still
        // produces a change value instead of null.
        var change = SalesReport.ChangeOf(value ?? 0, previousValue ?? 0);

        card.Change = SalesReportText.Change(change);
        // Changes within ±0.05 show no arrow; assuming the change is a fraction, 0.04 counts as
        // flat and 0.06 counts as up.
        card.Direction = change is > 0.05m ? ReportChangeDirection.Up
            : change is < -0.05m ? ReportChangeDirection.Down
            : ReportChangeDirection.None;
        card.ChangeToolTip = SalesReportText.ChangeToolTip(previousPeriod,
            hadSales ? SalesReportText.Value(metric, previousValue, Currency) : null);

        details(card);
    }

    private void DrawChart()
    {
        if (_report is null || _previous is null || _range is null || _previousRange is null)
        {
            return;
        }

        var metric = ChartedMetric;
        var current = _report;
        var previous = _previous;
        var range = _range;
        var previousRange = _previousRange;

        // Both lines run off the same axis — the previous period's figures lay over the same x positions
        // instead of over a second labelled axis.
        Chart = new ReportChartData(
            metric,
            ChartKind,
            current.Buckets.Select(bucket => SalesReportText.AxisLabel(bucket.Start, _granularity, Dates)).ToList(),
            Points(current, metric),
            ComparePrevious ? Points(previous, metric) : null);

        ChartTitle = SalesReportText.ChartTitle(metric, _granularity);
        CurrentLegend = SalesReportText.CurrentPeriod(SelectedPeriod, range, Dates);
        PreviousLegend = ReportPeriods.Describe(SelectedPeriod, previousRange, Dates);
    }

    private List<ReportChartPoint> Points(SalesReportResult report, ReportMetric metric)
        => report.Buckets.Select(bucket =>
        {
            var value = ValueOf(bucket, metric);

            // The chart library takes doubles; decimal values lose precision only beyond roughly
            // 15 significant digits.
            return new ReportChartPoint((double)value,
                SalesReportText.BarToolTip(bucket.Start, _granularity, BarValue(metric, value), Dates));
        }).ToList();

    private static decimal ValueOf(ReportBucket bucket, ReportMetric metric) => metric switch
    {
        ReportMetric.SalesCount => bucket.SalesCount,
        ReportMetric.AverageSale => bucket.AverageSale ?? 0,
        ReportMetric.Profit => bucket.Profit,
        ReportMetric.Margin => bucket.Margin ?? 0,
        _ => bucket.NetSales
    };

    private string BarValue(ReportMetric metric, decimal value) => metric is ReportMetric.SalesCount
        ? $"{Count((int)value)} {((int)value == 1 ? "venta" : "ventas")}"
        : SalesReportText.Value(metric, value, Currency);

    private ReportItemRowView ItemRow(ReportItemRow row)
    {
        // Quantities are rendered in the invariant culture so fractional amounts read the same on
        // every machine.
        var quantity = QuantityInput.Render(row.Quantity, CultureInfo.InvariantCulture);
        var net = SalesReportText.Money(row.NetSales, Currency);
        var cost = row.Cost is { } value ? SalesReportText.Money(value, Currency) : "—";
        var profit = row.Profit is { } gain ? SalesReportText.Money(gain, Currency) : "—";
        var margin = row.Margin is { } share ? SalesReportText.Percent(share) : "—";

        return new ReportItemRowView(row.Name, quantity, net, cost, profit, margin,
            row.Quantity, row.NetSales, row.Cost, row.Profit, row.Margin);
    }

    /// <summary>
    /// Uses the invariant culture, so the thousands separator is a comma whatever the machine's
    /// locale, e.g. 1234 becomes "1,234".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    [RelayCommand]
    private async Task ExportToExcel()
    {
        // Yield to let the command framework pass the CanExecute check
        await Task.Yield();

        await ExportAsync(
            filter: "Archivo Excel (*.xlsx)|*.xlsx",
            extension: "xlsx",
            caption: "Exportar a Excel",
            kind: "Excel",
            write: (data, path) => _excelExportService.ExportSalesReportToExcel(data, path));
    }

    [RelayCommand]
    private async Task ExportToPdf()
    {
        // Yield to let the command framework pass the CanExecute check
        await Task.Yield();

        await ExportAsync(
            filter: "Documento PDF (*.pdf)|*.pdf",
            extension: "pdf",
            caption: "Exportar a PDF",
            kind: "PDF",
            write: (data, path) => _pdfExportService.ExportSalesReportToPdf(data, path));
    }

    /// <summary>
    ///     The two renditions write the same view model to different files — the ask, the save road and the open
    ///     road are the same, and only what is built out of the figures differs.
    /// </summary>
    private async Task ExportAsync(string filter, string extension, string caption, string kind,
        Action<SalesReportExportData, string> write)
    {
        // The license is checked again here, not just by the button, since it can lapse while the
        // screen is open.
        if (!_licenseStore.IsProVersion)
        {
            await _dialogService.ShowFunctionProLockedDialog();
            return;
        }

        // Nothing is exported for an empty period or before the first load has finished.
        if (_report is null || _range is null || _report.Totals.IsEmpty)
        {
            _ = MessageBox.Show("No hay ventas en este período.",
                caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var createdAt = DateTime.Now;

            // The period counts the day it ends on — exclusive on the stored side, inclusive here.
            var last = _range.IsOngoing ? _range.End.Date : _range.End.AddDays(-1).Date;
            // A single-day range names one date in the file; longer ranges join both dates with
            // "_al_".
            var span = _range.Start.Date == last
                ? Dates.FileDate(_range.Start)
                : $"{Dates.FileDate(_range.Start)}_al_{Dates.FileDate(last)}";

            var dialog = new SaveFileDialog
            {
                Filter = filter,
                FileName = $"ReporteVentas_{span}.{extension}",
                DefaultExt = extension,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var data = new SalesReportExportData(
                Period: ReportPeriods.DescribeRange(_range, Dates),
                GeneratedAt: createdAt,
                Currency: Currency,
                ShowsProfit: ShowsProfit,
                ShowsUsers: ShowsUsers,
                Report: _report,
                Users: Users,
                Granularity: _granularity,
                Rows: Rows,
                Chart: Chart,
                ChartTitle: ChartTitle,
                Legends: Chart.Previous is null ? null : (CurrentLegend, PreviousLegend));

            write(data, dialog.FileName);
            ExportedFile.Open(dialog.FileName);

            _ = MessageBox.Show($"{kind} generado exitosamente en:\n{dialog.FileName}",
                "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show($"Error al generar el {kind}:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
