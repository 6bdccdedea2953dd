/*
 * Holds a phone's type, number and inactive flag as plain auto-properties for IViewPhone, with no
 * validation and no link to a stored record.
 */
using System;

using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class ViewPhone : IViewPhone
    {
        #region Public Properties

        public string Type
        {
            get;
            set;
        }

        public string Number
        {
            get;
            set;
        }

        public bool Inactive
        {
            get;
            set;
        }
        #endregion

    }
}
