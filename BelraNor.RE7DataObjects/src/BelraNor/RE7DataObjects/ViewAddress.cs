/*
 * Holds address values as plain settable properties for IViewAddress, with no backing data object.
 * IsBlank and Clear both act on the same five parts: Block, City, State, Zipcode and Region.
 */
using System;

using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class ViewAddress : IViewAddress
    {
        #region Public Properties

        public string Type
        {
            get;
            set;
        }

        public string Block
        {
            get;
            set;
        }

        public string City
        {
            get;
            set;
        }

        public string State
        {
            get;
            set;
        }

        public string Zipcode
        {
            get;
            set;
        }

        public string Country
        {
            get;
            set;
        }

        public string Region
        {
            get;
            set;
        }

        public bool IsPrimary
        {
            get;
            set;
        }

        public bool IsBusiness
        {
            get;
            set;
        }

        public bool IsBlank
        {
            get 
            {
                // Type, Country, IsPrimary and IsBusiness are not checked, so an address with only
                // Country set still counts as blank.
                return String.IsNullOrEmpty(this.Block) &&
                    String.IsNullOrEmpty(this.City) &&
                    String.IsNullOrEmpty(this.State) &&
                    String.IsNullOrEmpty(this.Zipcode) &&
                    String.IsNullOrEmpty(this.Region);
            }
        }

        #endregion

        #region Public Methods

        public void Clear()
        {
            // Type, Country and both flags are left unchanged. After Clear, IsBlank is true while
            // Country keeps its value.
            this.Block = null;
            this.City = null;
            this.State = null;
            this.Zipcode = null;
            this.Region = null;
        }

        #endregion
    }
}
