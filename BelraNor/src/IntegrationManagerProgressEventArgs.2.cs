/*
 * Carries one progress report for an integration run: the phase, a position, a total count and a
 * description. The constructor stores all four values and read-only properties expose them, so
 * handlers cannot change a report after it has been raised.
 */
using System;

namespace BelraNor
{
    public class IntegrationManagerProgressEventArgs : EventArgs
    {
        private IntegrationPhase _phase;
        private int _index;
        private int _totalCount;
        private string _description;

        /// <summary>
        /// The values are stored without checks, so nothing here requires `index` to be at most
        /// `totalCount` or either value to be non-negative.
        /// </summary>
        public IntegrationManagerProgressEventArgs(IntegrationPhase phase, int index, int totalCount, string description)
        {
            _phase = phase;
            _index = index;
            _totalCount = totalCount;
            _description = description;
        }

        public IntegrationPhase Phase
        {
            get
            {
                return _phase;
            }
        }

        public int Index
        {
            get
            {
                return _index;
            }
        }

        public int TotalCount
        {
            get
            {
                return _totalCount;
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }
        }
    }
}
