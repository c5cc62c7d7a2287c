/*
 * Rejects a WPF-bound value that is null or whose text is empty, and returns a fixed message when
 * it does.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var validationResult = new ValidationResult(true, null);
        // Null is turned into an empty string so that ToString below cannot throw.
        if (value == null)
        {
            value = string.Empty;
        }

        if (value.ToString().Length == 0)
        {
            validationResult = new ValidationResult(false, "This field is required");
        }

        return validationResult;
    }
}
