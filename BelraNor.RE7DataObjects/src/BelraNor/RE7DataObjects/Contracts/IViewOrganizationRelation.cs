namespace BelraNor.RE7DataObjects.Contracts
{
    /// <summary>
    /// IViewOrganizationRelation.
    /// </summary>
    public interface IViewOrganizationRelation
    {
        #region Properties

        /// <summary>
        /// Position.
        /// </summary>
        string Position { get; set; }

        /// <summary>
        /// IsPrimary.
        /// </summary>
        bool IsPrimary { get; set; }

        /// <summary>
        /// OrganizationName.
        /// </summary>
        string OrganizationName { get; set; }

        /// <summary>
        /// Industry.
        /// </summary>
        string Industry { get; set; }

        /// <summary>
        /// Profession.
        /// </summary>
        string Profession { get; set; }

        #endregion
    }
}
