namespace BelraNor.Settings.Revisions
{
    /// <summary>
    /// One numbered upgrade of the stored settings, run once by RevisionRunner.
    /// </summary>
    public interface IRevision
    {
        void Process();
    }
}
