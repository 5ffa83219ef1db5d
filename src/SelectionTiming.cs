/*
 * Declares two shared float timing constants, named as durations in seconds.
 */
namespace ThreeChoiceChests
{
    internal static class SelectionTiming
    {
        public const float ExitProtectionSeconds = 0.85f;
        public const float ProtectionLeaseSeconds = 0.35f;
    }
}
