/*
 * Drives the picker panel the way a player would and checks which choices are accepted. The first
 * test presses the second button and expects exactly that item once, a log line naming owner,
 * pickup and candidate index, and the picker, panel and world drops all gone. The second test
 * sends out-of-range indexes and another player's interaction, then moves the owner away. It
 * expects nothing granted and the owner still holding the prompt, so a later valid index still
 * succeeds.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 4: picking.
    public class PickingTests
    {
        [Fact]
        public void Clicking_an_option_grants_exactly_that_pickup_and_removes_the_picker()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            Play.Buy(owner, Play.Chest1, Play.Item("Syringe"));
            PickupPickerPanel panel = Play.WaitForPanel();
            // Option 1 is read before the press, so the expected item is whatever the picker
            // offered rather than a fixed name.
            PickupDef second = Play.Def(panel.pickerController.options[1]);

            panel.GetComponentsInChildren<MPButton>(false)[1].Press();

            Assert.Equal(new[] { second.itemIndex }, owner.inventory.itemAcquisitionOrder);
            Assert.Equal(1, owner.inventory.GetItemCount(second.itemIndex));
            Assert.Equal(1, Play.Logged("[Choice Selected] owner=" + owner.netId + " pickup=" + second.internalName + " candidate=1"));
            Assert.Empty(Play.Pickers);
            // Unity's bool conversion is false for a destroyed object, so this asserts the panel
            // was destroyed.
            Assert.False(panel);
            Assert.Empty(Play.Drops);
        }

        [Fact]
        public void Bad_indexes_and_other_players_are_refused_and_the_owner_may_walk_away()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            CharacterMaster other = Play.Player("Other", x: 1f);
            Play.Buy(owner);
            PickupPickerController picker = Play.WaitForPanel().pickerController;

            // Index 2 is accepted below, so 3 is past the end here; 3 and -1 must both grant
            // nothing.
            picker.SubmitChoice(3);
            picker.SubmitChoice(-1);
            picker.OnInteractionBegin(Play.Hand(other));
            // The owner is moved 100 units away and 10 frames pass; the prompt must still belong
            // to the owner.
            owner.GetBody().transform.position = new Vector3(100f, 0f, 0f);
            Frames.Step(10);

            Assert.Empty(owner.inventory.itemAcquisitionOrder);
            Assert.Same(owner, Play.Holder(picker));
            picker.SubmitChoice(2);
            Assert.Equal(Play.Def(picker.options[2]).itemIndex, owner.inventory.itemAcquisitionOrder.Single());
            Assert.Empty(other.inventory.itemAcquisitionOrder);
        }
    }
}
