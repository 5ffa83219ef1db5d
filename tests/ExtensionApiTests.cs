/*
 * Checks the extension events for one reward: queued, bound and succeeded fire in that order under
 * one shared id, the server binding lasts only until the choice is submitted, and a subscriber
 * that throws neither stops the others nor is logged more than once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 9: the extension API.
    public class ExtensionApiTests
    {
        [Fact]
        public void One_reward_is_queued_bound_and_succeeds_under_one_id_and_a_throwing_subscriber_is_logged_once()
        {
            List<(string, ChoiceId)> events = new List<(string, ChoiceId)>();
            ChoiceSuccess success = null;
            Action<ChoiceSnapshot> throwing = snapshot => throw new InvalidOperationException("subscriber fault");
            Action<ChoiceSnapshot> queued = snapshot => events.Add(("queued", snapshot.Id));
            Action<ChoiceBinding> bound = binding => events.Add(("bound", binding.Reward.Id));
            Action<ChoiceSuccess> succeeded = result => { events.Add(("succeeded", result.Reward.Id)); success = result; };
            // The throwing handler is subscribed first, so the queued handler after it only runs
            // if a fault in one subscriber does not stop the rest.
            ChoiceExtensionApi.RewardQueued += throwing;
            ChoiceExtensionApi.RewardQueued += queued;
            ChoiceExtensionApi.PickerBound += bound;
            ChoiceExtensionApi.RewardSucceeded += succeeded;
            try
            {
                Play.Start();
                CharacterMaster owner = Play.Player();
                Play.Buy(owner);
                PickupPickerController picker = Play.WaitForPanel().pickerController;
                Assert.True(ChoiceExtensionApi.TryGetServerBinding(picker, out ChoiceBinding binding));
                Assert.Equal(picker.netId.Value, binding.PickerNetId);
                Assert.Equal(1UL, binding.DisplayNumber);
                Assert.Equal(owner.netId.Value, binding.Reward.OwnerNetId);

                // Submitting index 2 picks the third option; the binding is gone afterwards, and
                // the success reports that index and its pickup.
                picker.SubmitChoice(2);
                Assert.False(ChoiceExtensionApi.TryGetServerBinding(picker, out _));
                Assert.Equal(new[] { "queued", "bound", "succeeded" }, events.Select(e => e.Item1));
                Assert.Single(events.Select(e => e.Item2).Distinct());
                Assert.Equal(2, success.SelectedIndex);
                Assert.Equal(picker.options[2].pickup.pickupIndex, success.SelectedPickup.pickupIndex);

                // The second purchase makes the throwing handler fail again, yet the fault line is
                // logged once in total.
                Play.Buy(owner);
                Assert.Equal(2, events.Count(e => e.Item1 == "queued"));
                Assert.Equal(1, Play.Logged("[Choice Extension] RewardQueued:"));
            }
            finally
            {
                ChoiceExtensionApi.RewardQueued -= throwing;
                ChoiceExtensionApi.RewardQueued -= queued;
                ChoiceExtensionApi.PickerBound -= bound;
                ChoiceExtensionApi.RewardSucceeded -= succeeded;
            }
        }
    }
}
