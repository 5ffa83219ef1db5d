/*
 * Checks that only one picker exists at a time and that rewards for owners who are dead or still
 * loading wait. Four players each buy a chest. First is served first, then Later's picker appears
 * at Later's position. Dying and Loading are served only after respawning or finishing loading.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 3: the picker queue.
    public class QueueTests
    {
        [Fact]
        public void One_picker_at_a_time_and_rewards_of_dead_or_loading_owners_wait()
        {
            Play.Start();
            CharacterMaster first = Play.Player("First");
            CharacterMaster loading = Play.Player("Loading", x: 20f);
            CharacterMaster dying = Play.Player("Dying", x: 40f);
            CharacterMaster later = Play.Player("Later", x: 60f);
            // This player's client counts as not yet loaded, so the reward must wait.
            Play.UserOf(loading).serverIsClientLoaded = false;

            Play.Buy(first);
            Play.Buy(loading);
            Play.Buy(dying);
            Play.Buy(later);
            // Dying dies after buying, so that reward is waiting on a dead owner.
            dying.GetBody().healthComponent.Suicide();
            PickupPickerController picker = Play.WaitForPanel().pickerController;
            Assert.Same(picker, Assert.Single(Play.Pickers));
            Assert.Same(first, Play.Holder(picker));

            picker.SubmitChoice(0);
            Assert.Empty(Play.Pickers);
            // The next picker appears one frame after the choice, not within the same call.
            Frames.Step();
            picker = Assert.Single(Play.Pickers);
            Assert.Equal(later.GetBody().transform.position, picker.transform.position);
            Assert.Null(Play.Holder(picker));
            // The picker first exists with no holder and is handed to Later within 0.1 seconds.
            Frames.Run(0.1f);
            Assert.Same(later, Play.Holder(picker));

            picker.SubmitChoice(0);
            Frames.Step(10);
            Assert.Empty(Play.Pickers);
            dying.Respawn(new Vector3(40f, 0f, 0f), Quaternion.identity);
            // 0.15 seconds after respawning, Dying holds the waiting picker.
            Frames.Run(0.15f);
            Assert.Same(dying, Play.Holder(Assert.Single(Play.Pickers)));
            Play.UserOf(loading).serverIsClientLoaded = true;
            Assert.Single(Play.Pickers).SubmitChoice(0);
            Frames.Run(0.15f);
            Assert.Same(loading, Play.Holder(Assert.Single(Play.Pickers)));
        }
    }
}
