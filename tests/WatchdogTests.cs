/*
 * Checks how an open choice survives interruptions. When the owner dies, the picker and panel go
 * away, and the same options come back to the owner after a respawn. When the owner's network user
 * is destroyed, the open reward and the queued reward are both cancelled through
 * ChoiceExtensionApi.RewardCancelled with reason OwnerDisconnected. When the prompt's participant
 * is cleared, the prompt goes back to the owner, but only after the pause screen closes.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 5: watchdog and restore.
    public class WatchdogTests
    {
        [Fact]
        public void An_owner_who_dies_gets_the_same_choice_back_after_a_respawn()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            Play.Buy(owner);
            // The offered pickup indexes are recorded in order so the restored picker can be
            // compared against them.
            PickupIndex[] offered = Play.WaitForPanel().pickerController.options.Select(option => option.pickup.pickupIndex).ToArray();

            owner.GetBody().healthComponent.Suicide();
            // 30 frames give the watchdog time to clear both the picker and the panel after the
            // death.
            Frames.Step(30);
            Assert.Empty(Play.Pickers);
            Assert.Empty(Object.FindObjectsOfType<PickupPickerPanel>());

            owner.Respawn(Vector3.zero, Quaternion.identity);
            PickupPickerController picker = Play.WaitForPanel().pickerController;
            Assert.Same(owner, Play.Holder(picker));
            // Same pickups in the same order, so the choice is restored rather than drawn again.
            Assert.Equal(offered, picker.options.Select(option => option.pickup.pickupIndex));
        }

        [Fact]
        public void An_owner_who_disconnects_has_the_open_and_the_queued_reward_cancelled()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            List<ChoiceCancellation> cancelled = new List<ChoiceCancellation>();
            System.Action<ChoiceCancellation> record = cancelled.Add;
            // RewardCancelled is static, so the handler is removed in finally before later tests
            // run.
            ChoiceExtensionApi.RewardCancelled += record;
            try
            {
                Play.Buy(owner);
                Play.Buy(owner);
                Play.WaitForPanel();
                // Destroying the network user's GameObject disconnects the owner here.
                Object.Destroy(Play.UserOf(owner).gameObject);
                Frames.Step(2);
            }
            finally
            {
                ChoiceExtensionApi.RewardCancelled -= record;
            }
            // Reward numbers follow the purchases, so 1 is the open reward and 2 the queued one,
            // cancelled in that order.
            Assert.Equal(new[] { 1UL, 2UL }, cancelled.Select(cancellation => cancellation.Reward.Id.RewardNumber));
            Assert.All(cancelled, cancellation => Assert.Equal(ChoiceCancellationReason.OwnerDisconnected, cancellation.Reason));
            Assert.Empty(Play.Pickers);
        }

        [Fact]
        public void The_prompt_is_handed_back_after_the_display_ends_but_not_while_the_pause_screen_is_open()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            Play.Buy(owner);
            PickupPickerController picker = Play.WaitForPanel().pickerController;

            PauseManager.isPaused = true;
            picker.GetComponent<NetworkUIPromptController>().SetParticipantMaster(null);
            // While paused, half a second passes with no holder and no panel.
            Frames.Run(0.5f);
            Assert.Null(Play.Holder(picker));
            Assert.Empty(Object.FindObjectsOfType<PickupPickerPanel>());

            PauseManager.isPaused = false;
            Frames.Run(0.15f);
            // Within 0.15 seconds of unpausing, the owner holds the prompt again.
            Assert.Same(owner, Play.Holder(picker));
            Play.WaitForPanel().GetComponentsInChildren<MPButton>(false)[0].Press();
            Assert.Single(owner.inventory.itemAcquisitionOrder);
        }
    }
}
