namespace BelraNor
{
    /// <summary>
    /// Represents a record that is in the dependency chain for the matching engine.
    /// This could either be a target record, or a record which links to the target
    /// record and was found by a related ID.
    /// </summary>
    public class MatchingDependency
    {
        /// <summary>
        /// The summary item for this dependency.
        /// </summary>
        public SummaryItem Record { get; set; }

        /// <summary>
        /// The type of dependency this is in the matching engine.
        /// </summary>
        public MatchingDependencyType DependencyType { get; set; }
    }
}
