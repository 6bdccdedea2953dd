using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.Shell.ReviewChanges;

namespace BelraNor
{
    /// <summary>
    /// Stores a full history of changes the plugin has performed.
    /// </summary>
    public sealed class History : RE7Streamable
    {
        /// <summary>
        /// Gets or sets the change sets in this.
        /// </summary>
        public List<ChangeSet> PreviousChangeSets { get; set; }
    }
}
