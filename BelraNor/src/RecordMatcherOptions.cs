/*
 * Holds record matching options; host IDs count unless the link behavior is MatchOnlyLinks.
 */
namespace BelraNor
{
    internal class RecordMatcherOptions
    {
        public RecordMatcherLinkBehavior LinkBehavior;
        public FallbackMatchingBehavior FallbackMatchingBehavior;
        public bool ConsiderHostId { get { return this.LinkBehavior != RecordMatcherLinkBehavior.MatchOnlyLinks; } }
    }
}
