/*
 * Hides and shows a pickup picker panel without deactivating it. Hiding fades the panel out
 * through a CanvasGroup and drops the event system's selection when it lies inside the panel. It
 * also saves and disables the state of every Selectable and every raycaster, gamepad-input and
 * UI-layer component below it. Showing restores those saved values and reselects the saved object
 * if it is still usable. Each real change is passed on to the ChoiceTooltipPanel on the same
 * object.
 */
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ThreeChoiceChests
{
    internal sealed class ChoicePanelState
    {
        private struct SelectableState { internal Selectable selectable; internal bool interactable; internal Navigation navigation; }
        private struct BehaviourState { internal Behaviour behaviour; internal bool enabled; }
        internal readonly PickupPickerPanel panel;
        private readonly CanvasGroup visibility;
        private readonly MPEventSystem eventSystem;
        private GameObject savedSelection;
        private SelectableState[] selectables;
        private BehaviourState[] inputBehaviours;
        internal bool hidden { get; private set; }
        internal ChoicePanelState(PickupPickerPanel panel)
        {
            this.panel = panel;
            visibility = panel.gameObject.AddComponent<CanvasGroup>();
            var locator = panel.GetComponent<MPEventSystemLocator>();
            // Without a locator the event system is null; every use below checks for this.
            eventSystem = locator != null ? locator.eventSystem : null;
        }
        internal void SetHidden(bool value)
        {
            if (panel == null || visibility == null) return;
            // Hiding again clears the selection again, in case something selected into the hidden
            // panel; showing again does nothing.
            if (hidden == value) { if (hidden) ClearPanelSelection(); return; }
            hidden = value;
            if (hidden)
            {
                // Taken before the selection is cleared, otherwise there would be nothing to
                // restore.
                savedSelection = eventSystem != null && IsPanelObject(eventSystem.currentSelectedGameObject) ? eventSystem.currentSelectedGameObject : null;
                ClearPanelSelection();
                // Passing true includes inactive children, so controls that are inactive now are
                // also blocked and restored.
                Selectable[] all = panel.GetComponentsInChildren<Selectable>(true);
                selectables = new SelectableState[all.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    Selectable item = all[i];
                    // Each original value is saved before it is overwritten, so showing can
                    // restore the exact value rather than a default.
                    selectables[i] = new SelectableState { selectable = item, interactable = item.interactable, navigation = item.navigation };
                    item.interactable = false;
                    var navigation = item.navigation; navigation.mode = Navigation.Mode.None; item.navigation = navigation;
                }
                List<Behaviour> behaviours = new List<Behaviour>();
                behaviours.AddRange(panel.GetComponentsInChildren<GraphicRaycaster>(true));
                behaviours.AddRange(panel.GetComponentsInChildren<HGGamepadInputEvent>(true));
                behaviours.AddRange(panel.GetComponentsInChildren<UILayerKey>(true));
                inputBehaviours = new BehaviourState[behaviours.Count];
                for (int i = 0; i < behaviours.Count; i++) { inputBehaviours[i] = new BehaviourState { behaviour = behaviours[i], enabled = behaviours[i].enabled }; behaviours[i].enabled = false; }
                visibility.alpha = 0f; visibility.interactable = false; visibility.blocksRaycasts = false;
            }
            else
            {
                visibility.alpha = 1f; visibility.interactable = true; visibility.blocksRaycasts = true;
                // These arrays are filled only while hiding, and hidden starts false, so showing
                // always follows a hide. Null checks skip components destroyed while the panel was
                // hidden.
                foreach (SelectableState state in selectables) if (state.selectable != null) { state.selectable.interactable = state.interactable; state.selectable.navigation = state.navigation; }
                foreach (BehaviourState state in inputBehaviours) if (state.behaviour != null) state.behaviour.enabled = state.enabled;
                // Reselects only if the saved object is still active and its Selectable is
                // interactable again after the restore.
                if (eventSystem != null && savedSelection != null && savedSelection.activeInHierarchy)
                {
                    Selectable selectable = savedSelection.GetComponent<Selectable>();
                    if (selectable != null && selectable.IsInteractable()) eventSystem.SetSelectedGameObject(savedSelection);
                }
                savedSelection = null; selectables = null; inputBehaviours = null;
            }
            panel.GetComponent<ChoiceTooltipPanel>()?.SetHidden(hidden);
        }
        private bool IsPanelObject(GameObject target) =>
            target != null && (target == panel.gameObject || target.transform.IsChildOf(panel.transform));
        private void ClearPanelSelection()
        {
            if (eventSystem != null && IsPanelObject(eventSystem.currentSelectedGameObject))
                eventSystem.SetSelectedGameObject(null);
        }
    }
}
