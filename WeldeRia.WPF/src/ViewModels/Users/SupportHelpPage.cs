using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Settings.Users;

namespace WeldeRia.WPF.ViewModels.Users;

/// <summary>
/// Explains to the owner how to ask the support for an access code: the message to send, the
/// number to send it to, and where to type the code that comes back.
/// </summary>
public sealed partial class SupportHelpPage : UsersPage
{
    /// <summary>Takes the typed code to the request behind the page.</summary>
    private readonly Func<SupportHelpPage, Task> _check;

    /// <summary>Stops the "copied" tick once it has been shown.</summary>
    private DispatcherTimer? _copiedTimer;

    /// <summary>Tells the owner that the access code takes a day to arrive.</summary>
    public const string Wait = "Por seguridad, el código de acceso llega 24 horas después de tu mensaje.";

    /// <summary>What the message also does: it stops the request, if it was not the owner's.</summary>
    public const string WaitHelp = "Apenas recibe el pedido, el soporte te avisa a ese número, " +
                                   "para que puedas detenerlo si no fuiste tú.";

    /// <summary>The keys below are long, and typed over minutes they are wrongly typed.</summary>
    public const string CopyAdvice = "El pedido y el código de acceso son largos: conviene copiarlos y pegarlos " +
                                     "en vez de escribirlos, por ejemplo con WhatsApp Web en esta PC.";

    /// <summary>An awaited answer is never worth standing in front of a dialog for.</summary>
    public const string ComeBack = "Puedes cerrar esta ventana y volver cuando llegue el código de acceso. " +
                                   "Mientras tanto, los cajeros pueden seguir entrando con su PIN.";

    /// <inheritdoc />
    public override string Title => "Ayuda del soporte";

    /// <summary>Which WhatsApp the message has to be sent from. They are usually the same number.</summary>
    public string SendFrom { get; }

    /// <summary>The support line.</summary>
    public string SupportNumber => "+51 900 111 222";

    /// <summary>The one sentence. Plain text: no link that would travel badly.</summary>
    public string Message { get; }

    /// <summary>Whether the message was just copied: shown for two seconds.</summary>
    [ObservableProperty]
    private bool isMessageCopied;

    /// <summary>The owner's answer, taken to the request behind the page.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string code = string.Empty;

    /// <summary>The code does not open the owner's access: it says so here.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string error = string.Empty;

    /// <summary>Whether the page has an answer to write down.</summary>
    public bool HasError => Error.Length > 0;

    /// <summary>Back to sign-in.</summary>
    public IRelayCommand CloseCommand { get; }

    /// <param name="pending">The request, already made: the page only explains it.</param>
    /// <param name="close">Back to sign-in.</param>
    /// <param name="check">
    /// Takes the code to the request behind the page; the page stays when it answers.
    /// </param>
    public SupportHelpPage(PendingRescue pending, Action close, Func<SupportHelpPage, Task> check)
    {
        _check = check;
        Message = pending.Request.SupportMessage(pending.Pedido);
        // An empty recovery number is what sends the owner to the licence's purchase number
        // instead.
        SendFrom = pending.Request.RecoveryNumber.Length > 0
            ? "Envía este mensaje desde tu número de WhatsApp de recuperación. Desde otro número no se atiende."
            : "Envía este mensaje desde el número de WhatsApp con el que compraste la licencia. " +
              "Desde otro número no se atiende.";

        // Close is handed in by sign-in, so the page never decides on its own where the screen
        // goes next.
        CloseCommand = new RelayCommand(close);
    }

    /// <summary>
    /// Puts the message on the clipboard, from where the owner pastes it into WhatsApp.
    /// </summary>
    [RelayCommand]
    private void CopyMessage()
    {
        // A failed copy returns before the mark is set, so the tick never shows for a message that
        // is not on the clipboard.
        try
        {
            Clipboard.SetText(Message);
        }
        catch (Exception e)
        {
            // Windows lets go of its clipboard at times; the message is still on screen, so the
            // owner loses nothing but the copy, and is told so.
            Log.Warning(e, "Could not copy the rescue message to the clipboard");
            MessageBox.Show("No se pudo copiar el mensaje.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Each copy restarts the two seconds: the old timer is stopped first, so an earlier tick
        // cannot clear the mark of a later copy.
        IsMessageCopied = true;
        _copiedTimer?.Stop();
        _copiedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _copiedTimer.Tick += (_, _) =>
        {
            // The timer is one-shot in effect: without this stop it would keep ticking every two
            // seconds after the mark is gone.
            _copiedTimer?.Stop();
            IsMessageCopied = false;
        };
        _copiedTimer.Start();
    }

    /// <summary>
    /// Takes the owner's code to the request behind the page; sign-in decides what follows.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinue))]
    private Task Continue() => _check(this);

    /// <summary>There is nothing to check while the code is blank.</summary>
    private bool CanContinue() => !string.IsNullOrWhiteSpace(Code);

    /// <inheritdoc />
    public override void Close() => _copiedTimer?.Stop();

    /// <summary>A fresh code is a different try, so it has no error of its own.</summary>
    partial void OnCodeChanged(string value) => Error = string.Empty;
}
