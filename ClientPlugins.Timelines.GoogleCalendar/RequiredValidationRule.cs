/*
 * A WPF validation rule that fails with a fixed message when the bound value is null or its string
 * form is empty; whitespace-only text passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            var text = (value ?? string.Empty).ToString();
            if (text.Length <= 0)
                result = new ValidationResult(false, "Field is required!");

            return result;
        }
    }
}
