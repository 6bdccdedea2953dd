/*
 * FallbackMatchingBehavior is byte-backed; ReviewChangesViewModel sets DoNotAllowFallbackMatching
 * on its matcher.
 */
namespace BelraNor
{
    public enum MatchComparisonMethod
    {
        AllData,
        DifferentData
    }

    internal enum FallbackMatchingBehavior : byte
    {
        AllowFallbackMatching,
        DoNotAllowFallbackMatching
    }
}
