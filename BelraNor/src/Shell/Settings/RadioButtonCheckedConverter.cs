/*
 * Binds a group of radio buttons to one value: a button is checked when the bound value equals its
 * ConverterParameter, and checking a button writes that parameter back to the source.
 */
namespace BelraNor.Shell.Settings
{
    public sealed class RadioButtonCheckedConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unchecking returns Binding.DoNothing, so a button being cleared never overwrites the
            // value set by the newly checked one.
            return value.Equals(true) ? parameter : System.Windows.Data.Binding.DoNothing;
        }
    }
}
