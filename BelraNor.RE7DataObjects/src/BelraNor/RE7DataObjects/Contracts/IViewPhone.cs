using System;

namespace BelraNor.RE7DataObjects.Contracts
{
    /// <summary>
    /// IViewPhone.
    /// </summary>
    public interface IViewPhone
    {
        #region Properties

        /// <summary>
        /// Type.
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Number.
        /// </summary>
        string Number { get; set; }

        /// <summary>
        /// Inactive.
        /// </summary>
        bool Inactive { get; set; }

        #endregion
    }

    /// <summary>
    /// Phone Share Status.
    /// </summary>
    public enum PhoneShareStatus : byte
    {
        /// <summary>
        /// Not Shared.
        /// </summary>
        NotShared = 0,
        /// <summary>
        /// Shared.
        /// </summary>
        Shared = 1,
        /// <summary>
        /// Cannot Be Shared.
        /// </summary>
        CannotBeShared = 2,
        /// <summary>
        /// Do Not Share.
        /// </summary>
        DoNotShare = 3
    }
}
