// Stand-in for the game's UI (RoR2.UI): the picker panel and its buttons, the HUD with its
// scoreboard, tooltips, the event system and its locator, and the input and text components.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPButton : Button
    {
    }

    public class MPEventSystem : EventSystem
    {
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem;
    }

    public class HGGamepadInputEvent : MonoBehaviour
    {
    }

    public class UILayerKey : MonoBehaviour
    {
    }

    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
        public static TMPro.TMP_FontAsset defaultLanguageFont;
        public bool useLanguageDefaultFont;
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
        public RectTransform buttonContainer;
        public UnityEvent<MPButton, PickupDef> pickupBaseContentReady = new UnityEvent<MPButton, PickupDef>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            buttonContainer = (RectTransform)new GameObject("ButtonContainer", typeof(RectTransform), typeof(GridLayoutGroup)).transform;
            buttonContainer.SetParent(transform, false);
        }

        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            for (int i = 0; i < options.Length; i++)
            {
                GameObject buttonObject = new GameObject("PickupButton" + i, typeof(RectTransform));
                buttonObject.transform.SetParent(buttonContainer, false);
                new GameObject("Icon", typeof(RectTransform)).transform.SetParent(buttonObject.transform, false);
                OnCreateButton(i, buttonObject.AddComponent<MPButton>());
            }
        }

        // A click on the button submits its option; the button's content follows its pickup.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCreateButton(int index, MPButton button)
        {
            button.onClick.AddListener(() => pickerController.SubmitChoice(index));
            pickupBaseContentReady.Invoke(button, PickupCatalog.GetPickupDef(pickerController.options[index].pickup.pickupIndex));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyIt()
        {
            Object.Destroy(gameObject);
        }

        // A panel whose picker is gone closes.
        private void Update()
        {
            if (!pickerController) DestroyIt();
        }
    }

    public class HUD : MonoBehaviour
    {
        public GameObject scoreboardPanel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateScoreboard()
        {
            scoreboardPanel.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeactivateScoreboard()
        {
            scoreboardPanel.SetActive(false);
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideTitleText, overrideBodyText;
        public Color titleColor, bodyColor;
        public bool disableTitleRichText, disableBodyRichText;
        public bool AllowTooltipOnNavigationSelect = true;
        public GameObject extraUIDisplayPrefab;

        // The pointer enters the element: an enabled provider shows its tooltip.
        public void OnPointerEnter()
        {
            if (isActiveAndEnabled) TooltipController.open.Add(this);
        }

        private void OnDisable()
        {
            TooltipController.RemoveTooltip(this);
        }
    }

    public class TooltipController : MonoBehaviour
    {
        internal static readonly HashSet<TooltipProvider> open = new HashSet<TooltipProvider>();

        public static bool IsOpen(TooltipProvider provider)
        {
            return open.Contains(provider);
        }

        public static void RemoveTooltip(TooltipProvider provider)
        {
            open.Remove(provider);
        }
    }
}
