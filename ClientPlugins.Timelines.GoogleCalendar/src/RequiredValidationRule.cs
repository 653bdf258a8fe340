/*
 * Marks a WPF binding value invalid, with a StringTable message, when its string form is empty,
 * and treats null as empty.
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

            // Turning null into an empty string lets the ToString call below run without throwing.
            if (value == null)
                value = string.Empty;

            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, StringTable.GetString(38100));
            }

            return result;
        }
    }
}
