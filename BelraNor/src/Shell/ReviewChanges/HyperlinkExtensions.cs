/*
 * Extends a WPF Hyperlink so its displayed content can be replaced by any value's text.
 */
using System.Windows.Documents;

namespace BelraNor.Shell.ReviewChanges
{
    public static class HyperlinkExtensions
    {
        public static void SetValue( this Hyperlink link, object value )
        {
            link.Inlines.Clear();
            link.Inlines.Add( value.ToString() );
        }
    }
}
