using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Backups;

/// <summary>
/// El aviso que se muestra antes de reemplazar la base con una copia hecha en otro momento — y,
/// sobre todo, su título y su cuerpo, reutilizados al pie de la letra por la puerta que pide el PIN
/// antes de llegar a él: el cajero que confirma es el mismo que ya leyó y aceptó esto, así que ni
/// la advertencia ni los botones pueden discrepar.
/// </summary>
public static class RestoreConfirmation
{
    /// <summary>El título de la <em>puerta</em> que pide el PIN antes de llegar al aviso.</summary>
    public const string PinTitle = "Restaurar copia de seguridad";

    /// <summary>
    /// Lo que tiene escrito el botón que lo confirma — no «Aceptar». Este aviso reemplaza la base
    /// por completo, así que no lleva un botón genérico: lleva uno que dice lo que se va a hacer.
    /// </summary>
    public const string ConfirmLabel = "Restaurar";

    /// <summary>El título que se le muestra al cajero. Primero un nombre: que diga, de un golpe de vista, qué se va a hacer.</summary>
    public static string Title(DateTime copyDate, DateTimeDisplay display) =>
        "¿Restaurar la copia del " + display.Date(copyDate) + "?";

    /// <summary>El cuerpo del aviso: lo primero que se entera el cajero es que el comercio queda como estaba entonces.</summary>
    public static string Message(DateTime copyDate, DateTimeDisplay display) =>
        "Todos los datos quedarán como estaban el " + display.Date(copyDate)
        + ", incluidos los cajeros, sus PIN y permisos.";
}
