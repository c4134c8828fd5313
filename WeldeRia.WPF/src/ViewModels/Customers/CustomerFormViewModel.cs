using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Customers;
using WeldeRia.Domain.Models;

namespace WeldeRia.WPF.ViewModels.Customers;

/// <summary>
/// Base para el formulario de un cliente (agregar / editar): el nombre (obligatorio y distinto
/// de los demás —también el de los eliminados, para que la base os distinga—), y los datos de
/// contacto opcionales.
/// </summary>
public abstract partial class CustomerFormViewModel : ObservableValidator
{
    /// <summary>
    /// Only set by LoadFrom, so it stays null on a new customer and the unchanged-name exemption in
    /// ValidateNameIsFree never applies there.
    /// </summary>
    private string? _storedName;                // el vigente, si se está editando al mismo cliente
    private Dictionary<string, string> _otherNames = new(); // clave → nombre vigente de los otros

    protected CustomerFormViewModel()
    {
        // Both events feed OnFormChanged because validation errors can change without the property
        // value changing, and the reverse.
        ErrorsChanged += (_, _) => OnFormChanged();
        PropertyChanged += (_, _) => OnFormChanged();
    }

    /// Los campos sin errores y el nombre escrito.
    protected bool IsFormComplete => !HasErrors && !string.IsNullOrWhiteSpace(CustomerName);

    /// Los nombres que ya tienen otros clientes (vigentes y también los eliminados).
    protected void UseOtherCustomersNames(IEnumerable<string> names)
    {
        _otherNames = new();
        foreach (var name in names)
        {
            // TryAdd keeps the first name seen for a key, so duplicate names among other customers
            // never throw and the message shows the first spelling.
            _otherNames.TryAdd(CustomerNames.Key(name), name);
        }
    }

    protected void LoadFrom(Customer customer)
    {
        _storedName = customer.CustomerName;
        CustomerName = customer.CustomerName;
        Phone = customer.Phone;
        Email = customer.Email;
        Address = customer.Address;
        Note = customer.Note;
    }

    protected void CopyTo(Customer customer)
    {
        // Only the name is trimmed here; contact fields go through CustomerContact.Clean instead,
        // so stored values match what was validated.
        customer.CustomerName = CustomerName.Trim();
        customer.Phone = CustomerContact.Clean(Phone);
        customer.Email = CustomerContact.Clean(Email);
        customer.Address = CustomerContact.Clean(Address);
        customer.Note = CustomerContact.Clean(Note);
    }

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "Este campo no puede estar vacío")]
    [MaxLength(100, ErrorMessage = "Máximo 100 caracteres")]
    [CustomValidation(typeof(CustomerFormViewModel), nameof(ValidateNameIsFree))]
    private string customerName = string.Empty;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(CustomerFormViewModel), nameof(ValidatePhone))]
    private string? phone;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(CustomerFormViewModel), nameof(ValidateEmail))]
    private string? email;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [MaxLength(200, ErrorMessage = "Máximo 200 caracteres")]
    private string? address;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [MaxLength(500, ErrorMessage = "Máximo 500 caracteres")]
    private string? note;

    /// Algo cambió (en un campo o en los errores): se revisa la validez entera.
    protected abstract void OnFormChanged();

    public static ValidationResult? ValidateNameIsFree(string? value, ValidationContext context)
    {
        // The cast assumes the validator only runs on this form; the static signature is what
        // CustomValidation requires.
        var form = (CustomerFormViewModel)context.ObjectInstance;
        var key = CustomerNames.Key(value);

        // Empty or blank names pass here on purpose: Required reports them, so this check adds no
        // second message.
        if (key.Length == 0
            || form._storedName is not null
                && value!.Trim() == form._storedName.Trim()
            || !form._otherNames.TryGetValue(key, out var taken))
        {
            return ValidationResult.Success;
        }
        return new ValidationResult(CustomerNames.DescribeTaken(value, taken));
    }

    public static ValidationResult? ValidatePhone(string? value, ValidationContext context)
    {
        return ToResult(CustomerContact.DescribeInvalidPhone(value));
    }

    public static ValidationResult? ValidateEmail(string? value, ValidationContext context)
    {
        return ToResult(CustomerContact.DescribeInvalidEmail(value));
    }

    private static ValidationResult? ToResult(string? problem)
    {
        return problem is null ? ValidationResult.Success : new ValidationResult(problem);
    }
}
