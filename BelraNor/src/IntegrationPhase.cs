/*
 * Steps of an integration run reported with progress; ReviewChangesViewModel uses
 * MatchingNewRecords and the three LoadingDifferences phases. Values count up from 0 in
 * declaration order.
 */
namespace BelraNor
{
    public enum IntegrationPhase
    {
        DownloadingTorbeRaData,
        MatchingRecords,
        LoadingDifferences,
        SavingRecords,
        SavingRelationships,
        SaveTorbeRaLinks,
        SavingHistory,
        LoadingSchoolInfo,
        LoadingSavedMatches,
        LoadingHistory,
        UpdatingRelationshipAddresses,
        LoadingDifferences_RecentPastStudents,
        LoadingDifferences_RecentAlumni,
        LoadingDependencies,
        ConfirmingRecords,
        MatchingNewRecords,
    }
}
