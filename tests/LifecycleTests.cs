/*
 * Runs once for each cancellation reason: two players each buy a chest, the matching end is
 * triggered, and every queued reward must come back cancelled in queue order with that reason,
 * with no pickers left at once and no panels after thirty frames. For a new run it also checks
 * that buying works again, with the run number raised by one and reward numbering restarted at 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ThreeChoiceChests.Tests
{
    // Job 10: run and network lifecycle.
    public class LifecycleTests
    {
        [Theory]
        [InlineData(ChoiceCancellationReason.NewRun)]
        [InlineData(ChoiceCancellationReason.RunDestroyed)]
        [InlineData(ChoiceCancellationReason.NetworkStopped)]
        [InlineData(ChoiceCancellationReason.PluginUnloaded)]
        public void Each_end_cancels_every_pending_reward_with_its_reason_and_clears_the_picker(ChoiceCancellationReason reason)
        {
            Play.Start();
            List<ChoiceCancellation> cancelled = new List<ChoiceCancellation>();
            List<ChoiceSnapshot> queued = new List<ChoiceSnapshot>();
            Action<ChoiceCancellation> recordCancelled = cancelled.Add;
            Action<ChoiceSnapshot> recordQueued = queued.Add;
            ChoiceExtensionApi.RewardCancelled += recordCancelled;
            ChoiceExtensionApi.RewardQueued += recordQueued;
            try
            {
                CharacterMaster first = Play.Player("First");
                CharacterMaster second = Play.Player("Second", x: 10f);
                Play.Buy(first);
                Play.Buy(second);
                Play.WaitForPanel();

                if (reason == ChoiceCancellationReason.NewRun) HostGame.StartRun();
                else if (reason == ChoiceCancellationReason.RunDestroyed) Object.Destroy(Run.instance.gameObject);
                else if (reason == ChoiceCancellationReason.NetworkStopped) NetworkManagerSystem.StopHost();
                else Chainloader.UnloadPlugins();

                // Comparing id sequences checks both that every queued reward was cancelled and
                // that the cancellations came in queue order.
                Assert.Equal(queued.Select(snapshot => snapshot.Id), cancelled.Select(cancellation => cancellation.Reward.Id));
                Assert.All(cancelled, cancellation => Assert.Equal(reason, cancellation.Reason));
                Assert.Empty(Play.Pickers);
                UnityEngine.Frames.Step(30);
                Assert.Empty(Object.FindObjectsOfType<PickupPickerPanel>());
                Assert.Empty(Play.Pickers);
                if (reason != ChoiceCancellationReason.NewRun) return;

                Play.Buy(second);
                Assert.Same(second, Play.Holder(Play.WaitForPanel().pickerController));
                // queued[2] is the first reward of the new run, since the first two were queued
                // before the ending; its run number is one higher and its reward number starts
                // again at 1.
                Assert.Equal(queued[0].Id.RunNumber + 1, queued[2].Id.RunNumber);
                Assert.Equal(1UL, queued[2].Id.RewardNumber);
            }
            finally
            {
                ChoiceExtensionApi.RewardCancelled -= recordCancelled;
                ChoiceExtensionApi.RewardQueued -= recordQueued;
            }
        }
    }
}
