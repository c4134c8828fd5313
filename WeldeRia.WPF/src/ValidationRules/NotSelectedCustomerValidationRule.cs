/*
 * Fails when the bound value is null or its text is blank, prompting the user to pick a customer.
 */
using System.Globalization;
using System.Windows.Controls;

namespace WeldeRia.WPF.ValidationRules;

public class NotSelectedCustomerValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // A null value becomes an empty string, so it fails the same way whitespace does.
        var str = (value ?? "").ToString();
        if (string.IsNullOrWhiteSpace(str))
        {
            return new ValidationResult(false, "Por favor seleccione un cliente");
        }

        return ValidationResult.ValidResult;
    }
}
