/*
 * A validation rule that rejects input whose text is empty and returns a fixed error message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(
          object value,
          CultureInfo cultureInfo)
        {
            ValidationResult validationResult = new ValidationResult(true, null);
            // A null value becomes an empty string first, so null and "" both fail, while
            // whitespace-only text has a length above zero and passes.
            if ((value ?? string.Empty).ToString().Length <= 0)
                validationResult = new ValidationResult(false, "Please select an application");
            return validationResult;
        }
    }
}
