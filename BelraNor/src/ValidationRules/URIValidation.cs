/*
 * WPF binding validation rule that accepts a value only if it can be parsed as an absolute Uri,
 * and turns parse failures into user-facing messages.
 */
using System;
using System.Windows.Controls;
using System.Globalization;

namespace BelraNor.ValidationRules
{
    public class URIValidation : ValidationRule
    {
        public URIValidation()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // A null value makes the constructor throw ArgumentNullException. An empty or
                // relative string such as "abc" throws UriFormatException instead.
                Uri uri = new Uri((string)value);
            }
            catch (ArgumentNullException)
            {
                return new ValidationResult(false, "URL cannot be empty.");
            }
            catch (UriFormatException)
            {
                return new ValidationResult(false, "Value is not a valid URL.");
            }

            return ValidationResult.ValidResult;
        }
    }
}
