using System.Collections;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// Rewrites the rows a PaginatedDataGrid shows, such as blanking repeated names.
    /// </summary>
    public interface IDataGridPostProcessor
    {
        IEnumerable Process(IEnumerable input);
    }
}
