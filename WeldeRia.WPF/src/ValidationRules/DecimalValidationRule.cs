/*
 * A WPF binding rule that rejects blank text and any text that decimal.TryParse cannot read, with
 * Spanish messages.
 */
using System.Globalization;
using System.Windows.Controls;

namespace WeldeRia.WPF.ValidationRules;

public class DecimalValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var text = value.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return new ValidationResult(false, "Este campo no puede estar vacío");
        }

        // Parses with the current thread culture, not the cultureInfo argument, so the accepted
        // separators follow the machine's settings.
        if (!decimal.TryParse(text, out _)) // This checks if text is a valid decimal
        {
            return new ValidationResult(false, "Ingrese un numero válido");
        }

        return ValidationResult.ValidResult;
    }
}
