/*
 * Turns a bound value into a colour string, giving the first colour when the value equals the
 * ConverterParameter and the second otherwise. ConvertBack produces no real value, so the
 * conversion is one-way.
 */
namespace BelraNor.Shell.Settings
{
    public sealed class SelectedPanelCheckedConverter : System.Windows.Data.IValueConverter
    {

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter) ? "#FF5999D2" : "#FFFFFFFF";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
