using System.Windows.Documents;
using System.Windows.Controls;




namespace BelraNor.Shell.ReviewChanges
{
    /// <summary>
    /// Replaces whatever inlines the link holds with the text of one value, so calling it again
    /// never appends. A null value throws from ToString.
    /// </summary>
    public static class HyperlinkExtensions
    {
        /// <summary>
        /// Stores a value in the specified <see cref="Hyperlink"/>.
        /// </summary>
        /// <param name="link">A <see cref="Hyperlink"/> to store the value in.</param>
        /// <param name="value">A value to store in the <see cref="Hyperlink"/>.</param>
        public static void SetValue(this Hyperlink link, object value)
        {
            link.Inlines.Clear();
            link.Inlines.Add(value.ToString());
        }
    }
}
