/*
 * Checks that opening the scoreboard hides the picker panel without losing it. The canvas goes
 * transparent, the buttons lose interaction and navigation, raycasting is off, the selection is
 * cleared, and the tooltip is off and closed. Choices and destroy requests made while hidden are
 * ignored. Closing the scoreboard restores alpha, interaction, automatic navigation, raycasting,
 * the earlier selection and the tooltip, and a press then grants one item.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 7: the scoreboard.
    public class ScoreboardTests
    {
        [Fact]
        public void The_scoreboard_hides_the_panel_without_destroying_it_and_closing_it_shows_it_as_it_was()
        {
            Play.Start();
            CharacterMaster owner = Play.Player();
            Play.Buy(owner);
            PickupPickerPanel panel = Play.WaitForPanel();
            PickupPickerController picker = panel.pickerController;
            Frames.Step();
            LocalUser user = LocalUserManager.readOnlyLocalUsersList.Single();
            MPButton[] buttons = panel.GetComponentsInChildren<MPButton>(false);
            TooltipProvider tooltip = buttons[1].GetComponent<TooltipProvider>();
            // Selecting button 1 and opening its tooltip sets up state that must come back exactly
            // after the scoreboard closes.
            user.eventSystem.SetSelectedGameObject(buttons[1].gameObject);
            tooltip.OnPointerEnter();
            Assert.True(TooltipController.IsOpen(tooltip));

            user.cameraRigController.hud.ActivateScoreboard();
            Assert.Equal(0f, panel.GetComponent<CanvasGroup>().alpha);
            Assert.All(buttons, button => Assert.False(button.IsInteractable()));
            Assert.All(buttons, button => Assert.Equal(Navigation.Mode.None, button.navigation.mode));
            Assert.False(panel.GetComponent<GraphicRaycaster>().enabled);
            Assert.Null(user.eventSystem.currentSelectedGameObject);
            Assert.False(tooltip.enabled);
            Assert.False(TooltipController.IsOpen(tooltip));
            // A choice submitted while hidden must grant nothing, and the picker is no longer the
            // inspect info provider.
            picker.SubmitChoice(0);
            Assert.Null(picker.GetInspectInfoProvider());
            // A destroy request while hidden is ignored; a frame later the panel still exists.
            panel.DestroyIt();
            Frames.Step();
            Assert.True(panel);
            Assert.Empty(owner.inventory.itemAcquisitionOrder);

            user.cameraRigController.hud.DeactivateScoreboard();
            Frames.Step();
            Assert.Equal(1f, panel.GetComponent<CanvasGroup>().alpha);
            Assert.All(buttons, button => Assert.True(button.IsInteractable()));
            Assert.All(buttons, button => Assert.Equal(Navigation.Mode.Automatic, button.navigation.mode));
            Assert.True(panel.GetComponent<GraphicRaycaster>().enabled);
            // The selection returns to button 1, the one selected before hiding, not to the first
            // button.
            Assert.Same(buttons[1].gameObject, user.eventSystem.currentSelectedGameObject);
            Assert.True(tooltip.enabled);
            Assert.Same(picker, picker.GetInspectInfoProvider());
            buttons[0].Press();
            Assert.Single(owner.inventory.itemAcquisitionOrder);
        }
    }
}
