/*
 * On the server, wraps the chest's item-drop method to record which player's master owns the
 * rewards created during that drop. The prefix finds the activator and pushes a Batch onto the
 * marker's rewardBatch chain through previous. The finalizer runs even when the drop throws and
 * pops the Batch again, so a nested drop restores the outer batch.
 */
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace ThreeChoiceChests
{
    [HarmonyPatch(typeof(ChestBehavior), "BaseItemDrop")]
    internal static class ChestRewardCapture
    {
        internal sealed class Batch
        {
            internal ThreeChoiceChestMarker marker; internal Interactor recordedInteractor, activator;
            internal CharacterMaster ownerMaster; internal string ownerSource; internal Batch previous; internal int captured;
        }
        private static void Prefix(ChestBehavior __instance, out Batch __state)
        {
            __state = null;
            if (!NetworkServer.active) return;
            var marker = __instance.GetComponent<ThreeChoiceChestMarker>(); if (!marker) return;
            // Uses the interactor the marker recorded at purchase time, and falls back to the
            // purchase interaction's last activator when there is none.
            var activator = marker.lastInteractor; if (!activator) { var purchase = __instance.GetComponent<PurchaseInteraction>(); activator = purchase ? purchase.lastActivator : null; }
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!body || !body.master) { ThreeChoiceChestsPlugin.WriteLog("[ThreeChoice RewardCapture] source=" + __instance.name + " skipped=missing-owner saleStar=unknown"); return; }
            var source = marker.lastInteractor ? "purchase-hook" : "native-lastActivator";
            __state = new Batch { marker = marker, recordedInteractor = marker.lastInteractor, activator = activator, ownerMaster = body.master, ownerSource = source, previous = marker.rewardBatch };
            marker.rewardBatch = __state;
        }
        private static void Finalizer(Batch __state)
        {
            // Does nothing if the prefix bailed out, the marker is gone, or this batch is no
            // longer the top of the chain.
            if (__state == null || !__state.marker || __state.marker.rewardBatch != __state) return;
            var marker = __state.marker; marker.rewardBatch = __state.previous;
            // Only the outermost batch clears the recorded interactor, and only if no other
            // purchase replaced it during the drop.
            if (__state.previous == null && marker.lastInteractor == __state.recordedInteractor) marker.lastInteractor = null;
        }
    }
}
