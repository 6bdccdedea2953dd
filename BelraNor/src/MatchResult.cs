using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    /// <summary>
    /// The results from a match.
    /// </summary>
    internal class MatchResult
    {
        #region Private Class Variables
        /// <summary>
        /// Holds the value of the Matches property.
        /// </summary>
        private IList<IViewRecord> _matches;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets a bool indicating if this is a match result from quick match
        /// or standard match.
        /// </summary>
        public bool IsQuickMatch { get; set; }

        /// <summary>
        /// List of matching records, if any matches found.
        /// </summary>
        public IList<IViewRecord> Matches
        {
            get
            {
                // Never returns null. A list that is unset or set to null is replaced by an empty
                // one on read, so callers can add to it without checking.
                if (_matches == null)
                {
                    _matches = new List<IViewRecord>();
                }

                return _matches;
            }

            set { _matches = value; }
        }
        #endregion
    }
}
