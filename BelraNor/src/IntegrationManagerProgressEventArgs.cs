/*
 * Carries one progress report of an integration run as event data: the phase, the current index,
 * the total item count and a description. All four are set once in the constructor and exposed
 * only through getters, so a raised instance cannot be changed by handlers.
 */
using System;

namespace BelraNor
{
    public class IntegrationManagerProgressEventArgs : EventArgs
    {
        private IntegrationPhase _phase;
        private Int32 _index;
        private Int32 _totalCount;
        private String _description;

        public IntegrationManagerProgressEventArgs(IntegrationPhase phase, Int32 index, Int32 totalCount, String description)
        {
            _phase = phase;
            _index = index;
            _totalCount = totalCount;
            _description = description;
        }

        public IntegrationPhase Phase
        {
            get { return _phase; }
        }

        public Int32 Index
        {
            get { return _index; }
        }

        public Int32 TotalCount
        {
            get { return _totalCount; }
        }

        public String Description
        {
            get { return _description; }
        }
    }
}
