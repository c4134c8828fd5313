using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Backups;

/// <summary>
/// The automatic copy of the database — when it runs, what it is called, and what it says when it
/// cannot — with no user interface and no database, so it is testable without either.
/// </summary>
public static class AutoBackupRules
{
    /// <summary>
    /// OnClosingOnly sits among the hour choices as a zero, so code that reads the list must not
    /// treat every entry as a real interval.
    /// </summary>
    public static IReadOnlyList<int> IntervalChoices { get; } = [1, 2, 4, 8, OnClosingOnly];

    /// <summary>¿Cada cuánto hacer una copia automática por defecto? — cada 2 horas.</summary>
    public const int DefaultIntervalHours = 2;

    /// <summary>Lo que se eligió en lugar de una cantidad de horas: una copia por sesión.</summary>
    public const int OnClosingOnly = 0;

    /// <summary>¿Cuánto tiempo sin copia pasa antes de dar un aviso que quede a la vista?</summary>
    public static TimeSpan OverdueAfter { get; } = TimeSpan.FromDays(1);

    /// <summary>¿Cuánto se espera al cerrar?</summary>
    public static TimeSpan ClosingGrace { get; } = TimeSpan.FromSeconds(2);

    /// <summary>¿Cuánto se demoran las ventas si el cajero prefiere no esperar la copia? — media hora.</summary>
    public static TimeSpan Postponement { get; } = TimeSpan.FromMinutes(30);

    /// <summary>¿Cuántos días de copias se guardan?</summary>
    public const int DaysKept = 14;

    /// <summary>
    /// Con qué empieza el nombre de la copia: así el programa puede reconocer cuáles hizo él, y
    /// entre ellas borrar solo las que sobran y no tocar jamás una que haya guardado el cajero.
    /// </summary>
    public const string FilePrefix = "WeldeRia_Copia_automatica_";

    /// <summary>
    /// Any value outside the choices falls back to the default of 2, for example 3 or -1.
    /// </summary>
    public static int NormalizeInterval(int hours) =>
        IntervalChoices.Contains(hours) ? hours : DefaultIntervalHours;

    /// <summary>Lo que aparece en los textos, en vez del número de horas.</summary>
    public static string DescribeInterval(int hours) => hours switch
    {
        OnClosingOnly => "Solo al cerrar WeldeRia",
        1 => "Cada hora",
        2 => "Cada 2 horas (recomendado)",
        _ => $"Cada {hours} horas",
    };

    /// <summary>
    /// Cuándo toca la copia automática de esta sesión: cada intervalo cuenta desde la última copia
    /// lograda, o desde el arranque de la sesión si es posterior; si el cajero postergó más allá,
    /// manda lo que él eligió.
    /// </summary>
    public static DateTime DueUtc(
        DateTime? lastSuccessUtc, DateTime sessionStartUtc, TimeSpan interval, DateTime? postponedUntilUtc)
    {
        // A copy made before this session started does not shorten the session's first wait.
        var baseline = lastSuccessUtc is { } last && last > sessionStartUtc ? last : sessionStartUtc;
        // With a 2-hour interval and a session starting at 10:00 and no later copy, the copy falls
        // due at 12:00.
        var scheduled = baseline + interval;

        // A postponement only ever delays the copy; one earlier than the schedule is ignored.
        return postponedUntilUtc is { } postponed && postponed > scheduled ? postponed : scheduled;
    }

    /// <summary>Si toca ahora, con cambios por copiar.</summary>
    public static bool IsDue(bool enabled, int intervalHours, bool hasChanges, DateTime nowUtc, DateTime dueUtc) =>
        enabled && intervalHours != OnClosingOnly && hasChanges && nowUtc >= dueUtc;

    /// <summary>
    /// ¿Se hace una copia al cerrar la aplicación? Solo si está activada y hay cambios por copiar.
    /// </summary>
    public static bool CopiesOnClosing(bool enabled, bool hasChanges) => enabled && hasChanges;

    /// <summary>Una "última copia" ausente cuenta desde cuando se empezó a seguir la base, no desde hoy.</summary>
    public static bool IsOverdue(
        bool enabled, bool hasChanges, DateTime? lastSuccessUtc, DateTime trackingSinceUtc, DateTime nowUtc) =>
        enabled && hasChanges && nowUtc - (lastSuccessUtc ?? trackingSinceUtc) >= OverdueAfter;

    /// <summary>El nombre de la copia de un día dado — día, no instante: una copia hecha el mismo día reemplaza a la anterior.</summary>
    public static string FileName(DateTime localDate, DateTimeDisplay display)
    {
        // Rejects a null display before it builds the name.
        ArgumentNullException.ThrowIfNull(display);
        // The name has day granularity only, so a second copy on the same day writes to the same
        // name.
        return FilePrefix + display.FileDate(localDate) + ".zip";
    }

    /// <summary>¿Es una de las que hizo el programa? A las que guardó el cajero a mano no se les toca.</summary>
    public static bool IsAutomaticCopy(string fileName) =>
        fileName.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
        && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Cuáles borrar: las de antes de la ventana que se guarda, contada hacia atrás desde <paramref name="todayLocal"/>.</summary>
    public static IReadOnlyList<string> ToDelete(
        IEnumerable<(string FileName, DateTime Day)> copies, DateTime todayLocal)
    {
        ArgumentNullException.ThrowIfNull(copies);
        // With 14 days kept and today on the 20th, the oldest day kept is the 7th; anything on the
        // 6th or earlier goes.
        var oldestKept = todayLocal.Date.AddDays(-(DaysKept - 1));

        // Only the date part is compared, so the time of day never decides whether a copy is
        // deleted.
        return copies.Where(copy => copy.Day.Date < oldestKept).Select(copy => copy.FileName).ToList();
    }

    /// <summary>Lo que aparece mientras se espera la copia programada.</summary>
    public static string NoticeText(DateTime dueLocal, DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);
        return "Hay una copia de seguridad programada para " + SpanishTime.WithArticle(display.Time(dueLocal))
               + ". Mientras se hace no se puede vender. Suele tardar unos segundos.";
    }

    /// <summary>
    /// Lo que el cajero lee cuando no se pudo guardar — nombra la carpeta y la causa, no dice
    /// «vuelva a intentar» como si con eso alcanzara.
    /// </summary>
    public static string DescribeFailure(AutoBackupFailure reason, string folder) => reason switch
    {
        AutoBackupFailure.FolderUnavailable => "la carpeta \"" + folder + "\" no está disponible.",
        AutoBackupFailure.DiskFull => "no hay espacio suficiente en el disco de la carpeta \"" + folder + "\".",
        AutoBackupFailure.NoPermission => "Windows no deja guardar en la carpeta \"" + folder + "\".",
        _ => "ocurrió un error inesperado.",
    };

    /// <summary>Lo que dice la sección Respaldo para que se vea cuándo fue la última copia automática.</summary>
    public static string DescribeLast(DateTime? lastSuccessLocal, DateTime nowLocal, DateTimeDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);

        // With no copy yet the message says so, instead of showing a date.
        if (lastSuccessLocal is not { } last)
        {
            return "Todavía no se hizo ninguna copia automática.";
        }

        // Calendar days are compared, not elapsed hours: a copy made at 23:50 yesterday still
        // reads as "ayer".
        var when = last.Date == nowLocal.Date
            ? "hoy " + display.Time(last)
            : last.Date == nowLocal.Date.AddDays(-1)
                ? "ayer " + display.Time(last)
                : display.DateAndTime(last);

        return "Última copia: " + when;
    }
}

/// <summary>De dónde salió el aviso — cada causa se describe distinto.</summary>
public enum AutoBackupFailure
{
    /// <summary>Falta la carpeta o no está el disco (una red, un lápiz, un disco desconectado).</summary>
    FolderUnavailable,

    /// <summary>No entra: el disco está lleno.</summary>
    DiskFull,

    /// <summary>Windows no deja escribir en la carpeta elegida.</summary>
    NoPermission,

    /// <summary>
    /// The catch-all; DescribeFailure gives it a generic message without naming the folder.
    /// </summary>
    Unexpected,
}
