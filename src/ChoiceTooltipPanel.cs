/*
 * Keeps hover tooltips on the candidate buttons of the PickupPickerPanel on the same GameObject.
 * It learns each button's PickupDef from the panel's pickupBaseContentReady event. Only when the
 * picker controller carries an OwnedChoiceMarker does it write title, body and colors into each
 * button's TooltipProvider, and it does this again every LateUpdate. Bodies come from
 * ThreeChoiceShortTextCatalog and are passed through ChoiceExtensionApi.ComposeBody when
 * RecordButtonIndex has stored an index for the button. SetHidden switches the providers off, and
 * OnDisable and OnDestroy remove any shown tooltips.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ThreeChoiceChests;

internal sealed class ChoiceTooltipPanel : MonoBehaviour
{
  /// <summary>
  /// Latest pickup the panel reported for each button. A null pickup removes the entry.
  /// </summary>
  readonly Dictionary<MPButton, PickupDef> candidates = new Dictionary<MPButton, PickupDef>();
  /// <summary>
  /// A button with no stored index always gets the plain catalog description.
  /// </summary>
  readonly Dictionary<MPButton, int> candidateIndices = new Dictionary<MPButton, int>();
  /// <summary>
  /// Providers this component configured or added, so ClearTooltips can disable them later.
  /// </summary>
  readonly List<TooltipProvider> ownedProviders = new List<TooltipProvider>();
  readonly Dictionary<PickupDef, Color> tooltipColors = new Dictionary<PickupDef, Color>();
  /// <summary>
  /// Shared by all panels. The Count guards cap logging at eight distinct keys per set.
  /// </summary>
  static readonly HashSet<string> reportedStyleFailures = new HashSet<string>();
  static readonly HashSet<string> reportedStyleSources = new HashSet<string>();
  PickupPickerPanel panel;
  bool bound, hidden;

  internal void RecordButtonIndex(MPButton button, int index)
  {
    // Destroyed buttons and negative indices are ignored.
    if (button && index >= 0)
      candidateIndices[button] = index;
  }

  void Awake()
  {
    // Awake expects a PickupPickerPanel on the same GameObject, since the listener is added
    // through it.
    panel = GetComponent<PickupPickerPanel>();
    panel.pickupBaseContentReady.AddListener(CandidateReady);
  }

  void CandidateReady(MPButton button, PickupDef pickup)
  {
    if (!button)
      return;
    // Candidates are recorded even for unowned panels, so LateUpdate can configure them once the
    // panel becomes owned.
    if (pickup == null)
      candidates.Remove(button);
    else
      candidates[button] = pickup;
    if (!IsOwnedPanel())
      return;
    TooltipProvider provider = button.GetComponent<TooltipProvider>();
    // The shown tooltip is removed before reconfiguring so stale text does not linger.
    if (provider)
      TooltipController.RemoveTooltip(provider);
    if (pickup == null) {
      if (provider)
        provider.enabled = false;
    } else
      Configure(button, pickup);
  }

  bool IsOwnedPanel()
  {
    return panel && panel.pickerController && panel.pickerController.GetComponent<OwnedChoiceMarker>();
  }

  void LateUpdate()
  {
    if (!IsOwnedPanel())
      return;
    // Binding happens once, on the first frame the panel is seen as owned.
    if (!bound) {
      ThreeChoiceChestsPlugin.BindLocalPanel(panel);
      bound = true;
    }
    // When extension text is active, the loop runs over a copy, so changes made to candidates
    // during ComposeBody cannot break the enumeration.
    Dictionary<MPButton, PickupDef> snapshot = ChoiceExtensionApi.HasCandidateText
      ? new Dictionary<MPButton, PickupDef>(candidates)
      : candidates;
    foreach (KeyValuePair<MPButton, PickupDef> entry in snapshot) {
      MPButton button = entry.Key;
      if (button)
        Configure(button, entry.Value);
    }
  }

  void Configure(MPButton button, PickupDef pickup)
  {
    TooltipProvider provider = button.GetComponent<TooltipProvider>();
    if (!provider)
      provider = button.gameObject.AddComponent<TooltipProvider>();
    // Contains keeps each provider in the list once, even though Configure runs every frame.
    if (!ownedProviders.Contains(provider))
      ownedProviders.Add(provider);
    string title = Language.GetString(pickup.nameToken);
    string plainDescription = ThreeChoiceShortTextCatalog.GetEffect(ItemCatalog.GetItemDef(pickup.itemIndex),
      EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex));
    // The extended body needs all of these: not hidden, component active, button interactable and
    // an index recorded.
    string body = !hidden && isActiveAndEnabled && button.IsInteractable() && candidateIndices.TryGetValue(button, out int index)
      ? ChoiceExtensionApi.ComposeBody(panel.pickerController, index, plainDescription)
      : plainDescription;
    // The extension call may invalidate the button or panel; revalidate before applying state.
    if (!button || !provider || !IsOwnedPanel())
      return;
    // The tooltip is only removed when the text really changes, so the per-frame reapply does not
    // close an open tooltip.
    if (provider.overrideTitleText != title || provider.overrideBodyText != body)
      TooltipController.RemoveTooltip(provider);
    provider.overrideTitleText = title;
    provider.overrideBodyText = body;
    provider.titleColor = pickup.baseColor != Color.clear ? pickup.baseColor : Color.white;
    provider.bodyColor = Color.white;
    // Plain and styled tooltips own their body color; template rich-text flags are not body overrides.
    provider.disableTitleRichText = provider.disableBodyRichText = false;
    provider.AllowTooltipOnNavigationSelect = false;
    provider.extraUIDisplayPrefab = null;
    provider.enabled = !hidden && isActiveAndEnabled && button.IsInteractable();
    provider.titleColor = GetSafeTooltipColor(pickup, provider.titleColor);
  }

  // Title colors are cached per panel so the catalog lookup runs once per pickup.
  Color GetSafeTooltipColor(PickupDef pickup, Color fallback)
  {
    // Fallback results are cached too, so a failed pickup keeps its fallback color for this
    // panel's lifetime.
    if (tooltipColors.TryGetValue(pickup, out Color safe))
      return safe;
    safe = fallback;
    try {
      safe = ReadNativeTooltipColor(pickup, out string source);
      if (!IsVisibleColor(safe))
        throw new InvalidOperationException("Native tooltip color is clear, transparent or non-finite: " + safe);
      // Count is checked before Add, so once eight sources are stored, later sources are neither
      // stored nor logged.
      if (reportedStyleSources.Count < 8 && reportedStyleSources.Add(source))
        ThreeChoiceChestsPlugin.WriteLog("[Choice Tooltip] Native title source=" + source
          + "; color=" + safe + "; token=" + pickup.nameToken);
    } catch (Exception exception) {
      safe = fallback;
      // The key is token plus exception type, so a repeated failure logs only once.
      string failure = pickup.nameToken + ":" + exception.GetType().FullName;
      if (reportedStyleFailures.Count < 8 && reportedStyleFailures.Add(failure))
        ThreeChoiceChestsPlugin.WriteLog("[Choice Tooltip] Native title lookup failed; retained working 1.3.1 tooltip color. token="
          + pickup.nameToken + "; fallback=" + fallback + "\n" + exception);
    }
    tooltipColors[pickup] = safe;
    return safe;
  }

  static bool IsVisibleColor(Color color)
  {
    return color.a > 0f && !float.IsNaN(color.r) && !float.IsInfinity(color.r)
      && !float.IsNaN(color.g) && !float.IsInfinity(color.g)
      && !float.IsNaN(color.b) && !float.IsInfinity(color.b)
      && !float.IsNaN(color.a) && !float.IsInfinity(color.a);
  }

  // Item sources match ItemIcon.SetItemIndex's native itemDef.darkColorIndex assignment. Equipment sources
  // match EquipmentIcon.SetDisplayData's native equipmentDef.colorIndex assignment.
  [MethodImpl(MethodImplOptions.NoInlining)]
  static Color ReadNativeTooltipColor(PickupDef pickup, out string source)
  {
    // Items are checked before equipment. Equipment is used only when no ItemDef resolves.
    ItemDef item = ItemCatalog.GetItemDef(pickup.itemIndex);
    if (item) {
      source = "ItemIcon.SetItemIndex/ItemDef.darkColorIndex";
      return ColorCatalog.GetColor(item.darkColorIndex);
    }
    EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex);
    if (equipment) {
      source = "EquipmentIcon.SetDisplayData/EquipmentDef.colorIndex";
      return ColorCatalog.GetColor(equipment.colorIndex);
    }
    // GetSafeTooltipColor catches this and uses the fallback color.
    throw new InvalidOperationException("Candidate has no native item/equipment tooltip color source.");
  }

  internal void SetHidden(bool value)
  {
    hidden = value;
    if (!IsOwnedPanel())
      return;
    Dictionary<MPButton, PickupDef> snapshot = ChoiceExtensionApi.HasCandidateText
      ? new Dictionary<MPButton, PickupDef>(candidates)
      : candidates;
    foreach (KeyValuePair<MPButton, PickupDef> entry in snapshot)
      if (entry.Key) {
        TooltipProvider provider = entry.Key.GetComponent<TooltipProvider>();
        // The tooltip is removed only when hiding. Configure then sets enabled from the new hidden
        // flag.
        if (value && provider)
          TooltipController.RemoveTooltip(provider);
        Configure(entry.Key, entry.Value);
      }
  }

  void OnDisable()
  {
    ClearTooltips();
  }

  void ClearTooltips()
  {
    foreach (TooltipProvider provider in ownedProviders)
      if (provider) {
        TooltipController.RemoveTooltip(provider);
        provider.enabled = false;
      }
  }

  void OnDestroy()
  {
    // The panel may already be destroyed, so the guard skips RemoveListener in that case.
    if (panel)
      panel.pickupBaseContentReady.RemoveListener(CandidateReady);
    ClearTooltips();
    candidates.Clear();
    candidateIndices.Clear();
    ownedProviders.Clear();
    tooltipColors.Clear();
    // This runs even if BindLocalPanel was never called for this panel.
    ThreeChoiceChestsPlugin.LocalPanelEnded(panel);
  }
}
