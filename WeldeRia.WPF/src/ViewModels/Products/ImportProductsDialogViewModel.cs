using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using WeldeRia.Domain.Products;
using WeldeRia.Domain.Text;
using WeldeRia.EntityFramework.Queries.Products;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Products;

public sealed record ImportProblemItem(string Where, string Message);

/// <summary>
/// Carga un catálogo de productos desde un archivo de Excel.
///
/// Dos pasos con una sola puerta de salida cada uno: en el primero se elige
/// el archivo y se muestra el plan (lo nuevo, lo que cambiaría y los
/// problemas, cada cosa con su número); en el segundo, tras pulsar Importar,
/// el resultado. Sin revisión no hay importación: el botón se habilita recién
/// cuando el plan permite importar.
/// </summary>
public partial class ImportProductsDialogViewModel : ObservableObject
{
    private readonly ProductImportQuery _importQuery;
    private readonly ExcelExportService _excelExportService;
    private readonly BackupService _backupService;
    private readonly SettingsStore _settingsStore;
    private readonly ILogger<ImportProductsDialogViewModel> _logger;

    private ProductImportPlan? _plan;
    private bool _importPressed;

    /// <summary>
    /// Números del plan, por si una vista quiere mostrarlos por separado.
    /// </summary>
    public int NewCount { get; private set; }
    public int UpdateCount { get; private set; }
    public int UnchangedCount { get; private set; }
    public int CategoryCount { get; private set; }

    /// <summary>
    /// El plural o singular de cada rubro sale solo del número: nunca "1
    /// productos nuevos".
    /// </summary>
    public string NewLabel => NewCount == 1 ? "producto nuevo" : "productos nuevos";
    public string UpdateLabel => UpdateCount == 1 ? "producto con cambios" : "productos con cambios";
    public string CategoryLabel => CategoryCount == 1 ? "categoría nueva" : "categorías nuevas";
    public string UnchangedText => $"{UnchangedCount} sin cambios: no se tocan";
    public bool HasUnchanged => UnchangedCount > 0;

    /// <summary>
    /// Qué vinculó y qué pasará con el stock: lo que se muestra no se
    /// escribe, pero el comerciante lo lee antes de pulsar Importar.
    /// </summary>
    public List<string> PreviewNotes { get; private set; } = [];

    public bool HasPreviewNotes => PreviewNotes.Count > 0;

    public List<ImportProblemItem> Problems { get; private set; } = [];
    public bool HasProblems => Problems.Count > 0;
    public string ProblemsTitle { get; private set; } = string.Empty;

    /// <summary>
    /// Listo para Importar: el archivo entero se leyó y no hay nada que
    /// corregir. No garantiza que habrá algo que escribir: eso dice
    /// <see cref="ReadyLine"/>.
    /// </summary>
    public bool IsReady => _plan is { Problems.Count: 0 };

    public string ReadyLine => _plan is { CanImport: true }
        ? "Todavía no se guardó nada: revisa los números y pulsa Importar."
        : "No hay nada que importar: el archivo no trae productos nuevos ni cambios.";

    /// <summary>
    /// true solo si se guardó.
    /// </summary>
    public bool HasImported { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChoosing), nameof(IsPreviewing), nameof(IsDone), nameof(CanClose))]
    private ImportStep step = ImportStep.Choose;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClose))]
    [NotifyCanExecuteChangedFor(nameof(ChooseFileCommand), nameof(ImportCommand), nameof(DownloadTemplateCommand), nameof(BackupNowCommand))]
    private bool isBusy;

    /// <summary>
    /// true cuando el respaldo manual se guardó.
    /// </summary>
    [ObservableProperty]
    private bool hasBackedUp;

    /// <summary>
    /// Nombre del archivo que se leyó, para el paso de después del
    /// Importar.
    /// </summary>
    [ObservableProperty]
    private string fileName = string.Empty;

    [ObservableProperty]
    private string doneMessage = string.Empty;

    public bool IsChoosing => Step == ImportStep.Choose;
    public bool IsPreviewing => Step == ImportStep.Preview;
    public bool IsDone => Step == ImportStep.Done;
    public bool CanClose => !IsBusy;

    /// <summary>
    /// Las categorías que se crearán al importar, separadas por coma: la
    /// vista las pinta aparte.
    /// </summary>
    public string CategoryNames { get; private set; } = string.Empty;

    public ImportProductsDialogViewModel(
        ProductImportQuery importQuery,
        ExcelExportService excelExportService,
        BackupService backupService,
        SettingsStore settingsStore,
        ILogger<ImportProductsDialogViewModel> logger)
    {
        _importQuery = importQuery;
        _excelExportService = excelExportService;
        _backupService = backupService;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void DownloadTemplate()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = "Plantilla_productos.xlsx",
            DefaultExt = "xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        // ShowDialog returns bool?. Anything other than true, including null, counts as a cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _excelExportService.WriteProductImportTemplate(dialog.FileName, DateTime.Now);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Writing the product import template failed");
            MessageBox.Show(
                "No se pudo guardar la plantilla.\n\nDetalle: " + ex.Message,
                "Plantilla",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The file is opened only if writing it succeeded. If writing failed, the method has
        // already returned in the catch.
        ExportedFile.Open(dialog.FileName);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task BackupNow()
    {
        // El diálogo se deshabilita entero (IsBusy) mientras respalda, por
        // el mismo motivo que Importar: un Cobrar por F2 que corriera al
        // mismo tiempo choca con el respaldo por la SQLite compartida.
        if (await ManualBackup.SaveAsync(_backupService, busy => IsBusy = busy))
        {
            HasBackedUp = true;
        }
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Libro de Excel (*.xlsx)|*.xlsx;*.xlsm",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Being busy disables every command that checks IsIdle and also CanClose, so the dialog
        // cannot be closed while the file or catalog is being read.
        IsBusy = true;

        try
        {
            // Primero se lee el archivo, fuera del hilo de la UI; después el
            // catálogo.
            var table = await Task.Run(() => ProductImportFileReader.Read(dialog.FileName));
            // The catalog is read after the file, so a file that fails to parse never touches the
            // database.
            var (products, categories) = await _importQuery.ReadCatalogAsync(_settingsStore.MinQuantityToWholesale);

            // El culture se captura aquí y se pasa al plan corrido en el
            // Task.
            var culture = System.Globalization.CultureInfo.CurrentCulture;

            // El cruce de filas comparando con el catálogo es trabajo
            // puro: se saca de la UI igual que la lectura del archivo.
            var plan = await Task.Run(() => ProductImport.Plan(table, products, categories, culture));

            FileName = Path.GetFileName(dialog.FileName);
            ShowPlan(plan);
            // The step changes only after ShowPlan has filled in the numbers. A failure in any
            // earlier await leaves the dialog on Choose with the previous plan untouched.
            Step = ImportStep.Preview;
        }
        catch (ProductImportFileException ex)
        {
            // Algo en el archivo que la persona puede corregir en Excel:
            // su mensaje ya viene entendible y sin nombres técnicos del
            // sistema.
            MessageBox.Show(ex.Message, "Importar productos", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the product import file failed");
            MessageBox.Show(
                "No se pudo leer el archivo.\n\nDetalle: " + ex.Message,
                "Importar productos",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task Import()
    {
        if (_plan is null)
        {
            return;
        }

        // Se cierra la puerta de salida apenas se pulsa: los awaits de
        // ApplyAsync sueltan el hilo de la UI y un Cobrar por F2 podría
        // entrar a la misma SQLite a medio import.
        _importPressed = true;
        IsBusy = true;

        try
        {
            var result = await _importQuery.ApplyAsync(_plan);

            HasImported = true;
            DoneMessage = DescribeResult(result);
            Step = ImportStep.Done;
        }
        catch (Exception ex)
        {
            // Reopening the gate after a failure lets the same plan be applied again, which the
            // message allows because it says nothing was imported. If this line is removed, the
            // only ways to retry are going back to Choose or closing the dialog.
            _importPressed = false;
            _logger.LogError(ex, "Applying the product import failed");
            MessageBox.Show(
                "No se importó nada: el catálogo quedó como estaba.\n\nDetalle: " + ex.Message,
                "Importar productos",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToChoose()
    {
        _plan = null;
        Step = ImportStep.Choose;
        // Clearing _plan has no generated notification of its own, so the Import button is
        // re-evaluated here. Otherwise it could stay enabled for a plan that is gone. The
        // _importPressed flag is not reset, so a new plan after a successful import still cannot
        // be imported.
        ImportCommand.NotifyCanExecuteChanged();
    }

    private bool IsIdle() => !IsBusy;

    /// <summary>
    /// Solo una vez por plan, y solo si el plan trae algo que importar.
    /// </summary>
    private bool CanImport() => !IsBusy
        && !_importPressed
        && _plan is { CanImport: true };

    private void ShowPlan(ProductImportPlan plan)
    {
        _plan = plan;

        NewCount = plan.NewProducts.Count;
        UpdateCount = plan.ChangedCount;
        UnchangedCount = plan.UnchangedCount;
        CategoryCount = plan.CategoriesToCreate.Count;
        CategoryNames = string.Join(", ", plan.CategoriesToCreate);

        var notes = new List<string>();

        // Only matches that actually change something are counted. A product recognized by name
        // with nothing to update does not need a warning.
        var matched = plan.Updates.Count(u => u.MatchedByName && u.HasChanges);

        if (matched > 0)
        {
            notes.Add(Plural.Count(matched, "producto sin código se reconoció", "productos sin código se reconocieron")
                + " por su nombre.");
        }

        var starts = plan.Updates.Count(u => u.StartsCountingStock);
        var stops = plan.Updates.Count(u => u.StopsCountingStock);

        if (starts > 0)
        {
            notes.Add(Plural.Count(starts, "producto empieza", "productos empiezan")
                + " a controlar stock con el stock del archivo, y queda en su kardex.");
        }

        if (stops > 0)
        {
            notes.Add(Plural.Count(stops, "producto deja", "productos dejan")
                + " de controlar stock: su stock pasa a 0, y queda en su kardex.");
        }

        // This note only appears if at least one existing product keeps its current stock. For
        // example, with 5 updates of which 2 start or stop counting, 3 products are left as they are.
        // If starts + stops is greater than 0, the text says "los demás" to set those 3 apart from
        // the ones that start or stop.
        if (plan.HasStockColumn && plan.Updates.Count > starts + stops)
        {
            notes.Add(starts + stops > 0
                ? "El stock de los demás productos que ya existen no cambia: para eso usa Agregar o Quitar stock."
                : "El stock de los productos que ya existen no cambia: para eso usa Agregar o Quitar stock.");
        }

        if (plan.HasStockColumn && plan.NewProducts.Count > 0)
        {
            notes.Add("Los productos nuevos empiezan con el stock del archivo, y queda en su kardex como \"Stock Inicial\".");
        }

        PreviewNotes = notes;

        Problems = plan.Problems.Select(problem =>
        {
            // A problem with no row number belongs to the file as a whole, for example a missing
            // column, and is shown as "Archivo".
            var where = problem.RowNumber is int row ? $"Fila {row}" : "Archivo";
            return new ImportProblemItem(where, Capitalize(problem.Message));
        }).ToList();

        // The title is built even when there are no problems. The view shows it only when
        // HasProblems is true, so the "0 problemas" text is never seen.
        ProblemsTitle = "No se puede importar: "
            + Plural.Count(plan.Problems.Count, "problema", "problemas")
            + " por corregir. Corrige el archivo en Excel, guárdalo y vuelve a elegirlo."
            + " No se guardó nada.";

        // The counts, labels and lists are plain properties with private setters, not observable
        // fields. Each one has to be raised by hand, and any new derived property added here needs
        // its own line.
        OnPropertyChanged(nameof(NewCount));
        OnPropertyChanged(nameof(UpdateCount));
        OnPropertyChanged(nameof(UnchangedCount));
        OnPropertyChanged(nameof(UnchangedText));
        OnPropertyChanged(nameof(HasUnchanged));
        OnPropertyChanged(nameof(CategoryCount));
        OnPropertyChanged(nameof(NewLabel));
        OnPropertyChanged(nameof(UpdateLabel));
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(CategoryNames));
        OnPropertyChanged(nameof(PreviewNotes));
        OnPropertyChanged(nameof(HasPreviewNotes));
        OnPropertyChanged(nameof(Problems));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(ReadyLine));
        OnPropertyChanged(nameof(ProblemsTitle));

        // The CanImport method reads _plan, which is a plain field. Without this call, the Import
        // button would keep the state it had for the previous plan.
        ImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// An empty message is returned unchanged so that message[0] does not throw. Only the first
    /// letter changes, for example "falta el precio" becomes "Falta el precio".
    /// </summary>
    private static string Capitalize(string message)
        => message.Length == 0 ? message : char.ToUpper(message[0]) + message[1..];

    private static string DescribeResult(ProductImportResult result)
    {
        var parts = new List<string>();

        if (result.Created > 0)
        {
            parts.Add(Plural.Count(result.Created, "producto creado", "productos creados"));
        }

        if (result.Updated > 0)
        {
            parts.Add(Plural.Count(result.Updated, "producto actualizado", "productos actualizados"));
        }

        // If nothing was created or updated, the result is "Listo: .". That only happens if
        // CanImport let through a plan with nothing to write.
        var message = "Listo: " + string.Join(" y ", parts) + ".";

        // Categories go in a separate sentence, after the products, so they are never joined with
        // " y ".
        if (result.CategoriesCreated > 0)
        {
            message += " " + Plural.Count(result.CategoriesCreated, "categoría nueva", "categorías nuevas") + ".";
        }

        return message;
    }
}
