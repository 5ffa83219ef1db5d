/*
 * Declares internal reward progress states and public reasons a pending choice can be cancelled.
 */
namespace ThreeChoiceChests
{
    internal enum ChoiceRewardState
    {
        Pending,
        Granting,
        Succeeded,
        Cancelled
    }

    public enum ChoiceCancellationReason
    {
        OwnerDisconnected,
        NewRun,
        RunDestroyed,
        NetworkStopped,
        PluginUnloaded,
        InvalidPickerPrefab
    }
}
