using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// Row shown in the cashier list; only active cashiers get one, and its fields are copied once per
/// reload.
/// </summary>
public sealed record CashierRow(int Id, string Name, UserPermissions Permissions);

public partial class UsersSettingsViewModel : ObservableValidator, ISettingsSection, IDisposable
{
    // Fixed text of the panel — written once, shown as is.

    /// <summary>One line saying why this panel exists.</summary>
    public string Description { get; } =
        "Cada persona entra con su PIN y eliges qué puede hacer cada cajero. Las ventas, anulaciones y movimientos de caja quedan a su nombre.";

    // State — changes shown on screen.

    /// <summary>The people set up for this till — one row each.</summary>
    public ObservableCollection<CashierRow> Cashiers { get; } = new();

    private readonly UserQuery _users;
    private readonly LicenseStore _licenseStore;
    private readonly UserSessionStore _session;
    private readonly ILogger<UsersSettingsViewModel> _logger;

    private bool _unlocked;
    /// <summary>
    /// Empty until the first reload, so EditOwner and the save paths read a snapshot with no owner
    /// or access until EnterAsync has run.
    /// </summary>
    private UsersSnapshot _snapshot = new(null, [], null);

    // The owner setup flow — its data page, then its key page.
    private OwnerDataPage? _ownerData;
    private RecoveryKeyPage? _keyPage;

    // The page shown over the panel; null shows the list of users.
    [ObservableProperty]
    public partial UsersPage? Page { get; set; }
    [ObservableProperty]
    public partial bool IsProVersion { get; set; }

    public UsersSettingsViewModel(
        UserQuery users,
        LicenseStore licenseStore,
        UserSessionStore session,
        ILogger<UsersSettingsViewModel> logger)
    {
        _users = users;
        _licenseStore = licenseStore;
        _session = session;
        _logger = logger;

        IsProVersion = _licenseStore.IsProVersion;
        _licenseStore.LicenseChanged += OnLicenseChanged;
    }

    private void OnLicenseChanged()
    {
        IsProVersion = _licenseStore.IsProVersion;
    }

    // Users aren't a settings value — they live in their own table.
    public void ApplyTo(Stores.Settings settings)
    {
    }

    /// <summary>
    /// Loads the list. With an owner set up on the Pro version,
    /// asks for the owner's PIN first, unless the panel is already unlocked.
    /// </summary>
    public async Task EnterAsync()
    {
        await ReloadAsync();

        // Without an owner or without Pro the list opens directly; once unlocked, re-entering
        // skips the PIN until Leave locks it again.
        if (HasOwner && IsProVersion && !_unlocked)
        {
            ShowPage(new OwnerPinPage(
                _session,
                title: "Usuarios",
                accepted: () => { _unlocked = true; ShowPage(null); },
                cancelled: () => { ShowPage(null); LeaveRequested?.Invoke(); }));
        }
    }

    /// <summary>Leaving the panel locks it again and closes any open page.</summary>
    public void Leave()
    {
        // Locking here means the next EnterAsync asks for the owner's PIN again.
        _unlocked = false;
        ShowPage(null);
    }

    /// <summary>
    /// Raised when the person backs out of the owner's PIN page.
    /// </summary>
    public event Action? LeaveRequested;

    [ObservableProperty]
    public partial bool HasOwner { get; set; }

    // The owner's name, for the owner card.
    [ObservableProperty]
    private string ownerName = string.Empty;

    [ObservableProperty]
    public partial bool HasCashiers { get; set; }

    // ----- Loading -----

    private async Task ReloadAsync()
    {
        // Every bound property below is rebuilt from this one snapshot, so the flags and the list
        // always agree after a reload.
        _snapshot = await _users.GetAsync();

        HasOwner = _snapshot.Owner != null;
        OwnerName = _snapshot.Owner?.Name ?? string.Empty;

        Cashiers.Clear();
        foreach (var cashier in _snapshot.Cashiers.Where(c => c.IsActive))
            Cashiers.Add(new CashierRow(cashier.Id, cashier.Name, cashier.Permissions));

        HasCashiers = Cashiers.Count > 0;
    }

    // ----- Pages -----

    private void ShowPage(UsersPage? next)
    {
        // The key page stays alive until its reveal flow ends.
        if (Page != null && Page != next && Page != _keyPage)
            Page.Close();

        // Coming back to the key page always hides the key again, so it is never left visible
        // behind a later step.
        if (next is RecoveryKeyPage keyPage)
            keyPage.IsKeyShown = false;

        Page = next;
    }

    private void BackToList()
    {
        _ownerData = null;
        _keyPage?.Close();
        _keyPage = null;
        ShowPage(null);
    }

    // ----- Owner -----

    [RelayCommand]
    private void SetUpOwner()
    {
        if (HasOwner) return;

        _ownerData = new OwnerDataPage(
            cancelled: BackToList,
            next: ownerData =>
            {
                // The owner is not saved yet; CreateOwnerAsync runs only after the key is
                // confirmed, using the data kept in _ownerData.
                ShowKeyPage(RecoveryKey.Generate(), replacing: false);
            });

        ShowPage(_ownerData);
    }

    // ----- Cashiers -----

    [RelayCommand]
    private void AddCashier()
    {
        if (!HasOwner) return;

        ShowCashierForm(id: null, name: string.Empty, permissions: UserPermissions.None);
    }

    [RelayCommand]
    private void EditCashier(CashierRow row)
    {
        ShowCashierForm(row.Id, row.Name, row.Permissions);
    }

    private void ShowCashierForm(int? id, string name, UserPermissions permissions)
    {
        ShowPage(new CashierFormPage(
            cashierId: id,
            name: name,
            permissions: permissions,
            generate: async () =>
            {
                // Check against everyone, the owner included — one PIN can't open two people.
                var taken = await _users.GetPinTakenCheckAsync(id);
                return PinRules.Generate(taken);
            },
            cancelled: BackToList,
            save: SaveCashierAsync));
    }

    private async Task SaveCashierAsync(CashierFormPage form)
    {
        // Shown errors already disable the button; checked once more here before saving.
        var nameTaken = await _users.NameTakenByAsync(form.Name, form.CashierId);
        // A name clash found here sets the error but does not return at once, so a PIN error can
        // be shown on the same pass.
        if (nameTaken != null)
            form.NameError = UserNames.DescribeTaken(nameTaken);

        // Empty leaves the person's PIN alone — only checked when one was typed or shown.
        var newPin = form.IsPinShown ? form.Pin : null;
        if (newPin != null)
        {
            // Only a well-formed PIN is looked up, so a malformed one gets its format error
            // without a database query.
            var pinTaken = PinRules.IsWellFormed(newPin) && await _users.IsPinTakenAsync(newPin, form.CashierId);
            form.PinError = PinRules.Validate(newPin, null, pinTaken) ?? string.Empty;
        }

        if (form.HasNameError || form.HasPinError) return;

        // Read before saving, since the reload afterwards replaces the snapshot.
        var usersWereOff = _snapshot.ActiveCashiers == 0;

        try
        {
            if (form.CashierId is { } id)
                await _users.UpdateCashierAsync(id, form.Name, newPin, form.Permissions);
            else
                await _users.AddCashierAsync(form.Name, newPin, form.Permissions, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            ShowSaveError(ex);
            return;
        }

        // The session reload follows the list reload so whoever is signed in sees the changed
        // cashiers and permissions.
        await ReloadAsync();
        await _session.LoadAsync();

        // Only adding a cashier when none were active asks for a restart; editing, or adding when
        // others exist, returns to the list.
        if (form.CashierId == null && usersWereOff)
        {
            ShowPage(new RestartPage(restart: () =>
                ApplicationRestart.Restart(_logger, "adding the first cashier")));
            return;
        }

        BackToList();
    }

    [RelayCommand]
    private void DeactivateCashier(CashierRow row)
    {
        ShowPage(new ConfirmPage(
            title: $"¿Dar de baja a \"{row.Name}\"?",
            message: "Ya no podrá entrar. Las ventas y movimientos de caja que hizo hasta " +
                  "hoy siguen mostrando su nombre en el \"Registro de ventas\" y el " +
                  "\"Historial de cajas\".",
            danger: string.Empty,
            confirmLabel: "Dar de baja",
            countdown: false,
            cancelled: BackToList,
            confirmed: async () =>
            {
                try
                {
                    await _users.DeactivateAsync(row.Id, DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    ShowSaveError(ex);
                    return;
                }

                await ReloadAsync();
                await _session.LoadAsync();
                BackToList();
            }));
    }

    // ----- Editing the owner -----

    [RelayCommand]
    private void EditOwner()
    {
        ShowPage(new EditOwnerPage(
            name: OwnerName,
            recoveryWhatsApp: _snapshot.Access?.RecoveryWhatsApp,
            licencePurchased: !_licenseStore.CanBuyPro,
            cancelled: BackToList,
            save: SaveOwnerAsync));
    }

    private async Task SaveOwnerAsync(EditOwnerPage form)
    {
        // Only reachable from the owner card, so an owner is expected to exist in the snapshot.
        var ownerId = _snapshot.Owner!.Id;

        // Same check as cashiers — errors already disable the button, checked once more before saving.
        var nameTaken = await _users.NameTakenByAsync(form.Name, ownerId);
        if (nameTaken != null)
            form.NameError = UserNames.DescribeTaken(nameTaken);

        // Empty leaves the PIN alone; errors shown disable the button.
        var newPin = form.IsPinShown ? form.NewPin : null;
        if (newPin != null)
        {
            var pinTaken = PinRules.IsWellFormed(newPin) && await _users.IsPinTakenAsync(newPin, ownerId);
            // Unlike the cashier form, the owner's new PIN is checked against the repeated entry.
            form.PinError = PinRules.Validate(newPin, form.RepeatedPin, pinTaken) ?? string.Empty;
        }

        if (form.HasNameError || form.HasPinError) return;

        try
        {
            await _users.UpdateOwnerAsync(form.Name, newPin, form.RecoveryWhatsApp);
        }
        catch (Exception ex)
        {
            ShowSaveError(ex);
            return;
        }

        await ReloadAsync();
        // The signed-in person's name is updated without reloading the session.
        _session.Rename(ownerId, OwnerName);
        BackToList();
    }

    // ----- Keys -----

    [RelayCommand]
    private void NewRecoveryKey()
    {
        ShowPage(new ConfirmPage(
            title: "¿Crear una clave de recuperación nueva?",
            message: string.Empty,
            danger: "La clave actual dejará de servir.",
            confirmLabel: "Crear clave nueva",
            countdown: true,
            cancelled: BackToList,
            confirmed: () =>
            {
                ShowKeyPage(RecoveryKey.Generate(), replacing: true);
                return Task.CompletedTask;
            }));
    }

    private void ShowKeyPage(string key, bool replacing)
    {
        // Replacing a key backs out to the list; first setup backs out to the owner data page kept
        // in _ownerData.
        _keyPage = new RecoveryKeyPage(
            key,
            back: replacing ? BackToList : () => ShowPage(_ownerData),
            next: () => ShowPage(new ConfirmKeyPage(
                key,
                showKeyAgain: ShowKeyAgain,
                confirmed: () => KeyConfirmedAsync(key, replacing))));

        ShowPage(_keyPage);
        // The reveal flow starts only after the page is shown; ShowKeyAgain skips it so a second
        // view doesn't restart it.
        _keyPage.Next.Start();
    }

    private void ShowKeyAgain()
    {
        _keyPage!.Next.Skip();
        ShowPage(_keyPage);
    }

    private async Task KeyConfirmedAsync(string key, bool replacing)
    {
        try
        {
            if (replacing)
                await _users.ReplaceRecoveryKeyAsync(key, DateTime.UtcNow);
            else
                await _users.CreateOwnerAsync(_ownerData!.Name, _ownerData.Pin, key, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            ShowSaveError(ex);
            return;
        }

        // Closed only after a successful save; on failure the key page stays so the same key can
        // still be confirmed.
        _keyPage?.Close();
        _keyPage = null;
        _ownerData = null;

        await ReloadAsync();
        await _session.LoadAsync();

        // Setting up the owner leaves the panel unlocked.
        if (!replacing) _unlocked = true;

        BackToList();
    }

    // ----- Helpers -----

    private void ShowSaveError(Exception ex)
    {
        _logger.LogError(ex, "Saving a change to the users failed");

        System.Windows.MessageBox.Show(
            $"No se pudo guardar el cambio.\n\nDetalle: {ex.Message}",
            "Usuarios",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
    }

    public void Dispose()
    {
        _licenseStore.LicenseChanged -= OnLicenseChanged;
        Page?.Close();
        // The key page may not be the current Page, so it is closed separately.
        _keyPage?.Close();
    }
}
