/*
 * Compares the decorated value against a named peer property, read by reflection from the object
 * being validated. Validation passes whenever either side is null or the value is not IComparable.
 */
using System.ComponentModel.DataAnnotations;

namespace WeldeRia.WPF.ValidationAttributes;

/// <summary>Validates that the decorated property is less than or equal to the named peer property on the same instance.</summary>
public sealed class LessThanOrEqualToAttribute(string propertyName) : ValidationAttribute
{
    public string PropertyName { get; } = propertyName;

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is null)
        {
            return ValidationResult.Success;
        }

        var instance = validationContext.ObjectInstance;
        var type = instance.GetType();
        // Only public properties are found here. A misspelled name is a setup error, so it throws
        // rather than failing validation.
        var otherProperty = type.GetProperty(PropertyName);

        if (otherProperty == null)
        {
            throw new InvalidOperationException($"LessThanOrEqualTo references a property that does not exist: {PropertyName}");
        }

        var otherValue = otherProperty.GetValue(instance);
        if (otherValue is null || value is not IComparable comparableValue)
        {
            return ValidationResult.Success;
        }

        // For example, a value of 5 against a stock of 3 gives a positive CompareTo, so the stock
        // message is returned.
        return comparableValue.CompareTo(otherValue) <= 0
            ? ValidationResult.Success
            : new ValidationResult("La cantidad no puede ser mayor al stock disponible");
    }
}
