/*
 * Tracks per-run attribute growth for each character master and the one offer shown on a chest
 * picker, and copies that state from the server to clients. On the server, Generate rolls a
 * FrozenOffer, Show and Hide set which picker displays it, and Commit consumes one candidate into
 * the ledger. Each server publish bumps a revision and sends a GrowthSnapshot, and Tick resends
 * one every two seconds. Clients apply snapshots in Receive and raise Changed. ChoiceRollPanel
 * reads the visible offer each frame to label and gate the picker buttons. All state is static and
 * is wiped whenever Run.instance differs from the stored scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace ThreeChoiceChests
{
    public static class ChoiceGrowth
    {
        /// <summary>
        /// Pools keyed by the master's netId value; on clients each accepted snapshot overwrites it
        /// completely.
        /// </summary>
        private static readonly RunAttributeLedger ledger = new RunAttributeLedger();
        /// <summary>
        /// Seeded from a fresh Guid hash, so rolls differ from session to session.
        /// </summary>
        private static readonly System.Random rng = new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Offer ids. Generate pre-increments it, so the first id is 1, and Reset leaves it alone,
        /// so ids keep rising across runs.
        /// </summary>
        private static ulong nextOffer;
        /// <summary>
        /// Server-side counter raised by Publish and carried in every snapshot.
        /// </summary>
        private static uint revision;
        /// <summary>
        /// Highest revision this client has applied; snapshots below it are dropped.
        /// </summary>
        private static uint replicaRevision;
        /// <summary>
        /// The Run the static state belongs to; EnsureScope compares it with Run.instance.
        /// </summary>
        private static Run scope;
        /// <summary>
        /// netId value of the picker that shows visibleOffer; 0 means none.
        /// </summary>
        private static uint pickerId;
        private static FrozenOffer visibleOffer;
        /// <summary>
        /// Unscaled time at which Tick may send the next periodic snapshot.
        /// </summary>
        private static float nextSnapshot;
        /// <summary>
        /// Raised after Reset, after each server Publish, and on clients when a snapshot changes
        /// the revision or the picker.
        /// </summary>
        public static event Action Changed;

        internal static void Install()
        {
            // Registration must happen before any snapshot is sent or received, so that both ends
            // know the message type.
            NetworkingAPI.RegisterMessageType<GrowthSnapshot>();
        }
        public static AttributePool GetPool(CharacterMaster master)
        {
            // Read-only: a stale scope returns an empty pool and does not reset anything, so
            // callers see zero AD and AP until something rebinds the run.
            if (!Run.instance || scope != Run.instance || !master)
                return default;
            return ledger.Get(master.netId.Value);
        }
        public static bool TryGetOffer(PickupPickerController picker, out FrozenOffer offer)
        {
            // offer is assigned even when the method returns false, so callers must check the
            // result before using it.
            offer = visibleOffer;
            // True only for the picker last shown and only while its offer is unconsumed. A
            // consumed offer is also left out of encoding, so clients lose it at the next
            // snapshot.
            return Run.instance && scope == Run.instance && picker && picker.netId.Value == pickerId
                && offer != null && !offer.Consumed;
        }
        internal static FrozenOffer Generate(CharacterMaster owner, int count)
        {
            // Rolling happens only on the server; a client call throws instead of returning an
            // offer.
            if (!NetworkServer.active || !Run.instance || !owner)
                throw new InvalidOperationException("Offers require a server run and owner.");
            EnsureScope();
            // Each candidate rolls its type and percent independently, so duplicates can occur. A
            // snapshot carrying fewer than one or more than three candidates fails to decode on
            // clients.
            var rolls = new AttributeRoll[count];
            for (int i = 0; i < count; ++i)
                rolls[i] = RollDistribution.Next(rng);
            var offer = new FrozenOffer(++nextOffer, owner.netId.Value, rolls);
            ThreeChoiceChestsPlugin.WriteLog(
                $"[Choice Roll] offer={offer.Id} owner={owner.netId} candidates={string.Join(", ", rolls.Select(r => r.ToString()))}");
            return offer;
        }
        internal static void Show(PickupPickerController picker, FrozenOffer offer)
        {
            EnsureScope();
            pickerId = picker.netId.Value;
            // Replaces any earlier visible offer; only one picker at a time is tracked.
            visibleOffer = offer;
            Publish();
        }
        internal static void Hide()
        {
            // Clearing to 0 makes TryGetOffer return false for every picker.
            pickerId = 0;
            visibleOffer = null;
            Publish();
        }
        internal static bool Commit(CharacterMaster owner, FrozenOffer offer, int index)
        {
            // Returns false on clients, for a missing owner, and when the ledger refuses the pick.
            if (!NetworkServer.active || !owner) return false;
            EnsureScope();
            uint key = owner.netId.Value;
            // Fails if the offer was already consumed, belongs to another master, or index is
            // outside 0..Count-1. In those cases the pool is untouched and nothing is published.
            if (!ledger.Commit(key, offer, index, out var roll))
                return false;
            var pool = ledger.Get(key);
            ThreeChoiceChestsPlugin.WriteLog(
                $"[Choice Growth] offer={offer.Id} selected={index} owner={key} roll={roll} totalAD={pool.ADPoints}% totalAP={pool.APPoints}%");
            // The snapshot sent here carries the new totals and, because the offer is now
            // consumed, no offer.
            Publish();
            return true;
        }
        private static void EnsureScope()
        {
            // A new run, or no run, wipes pools, visible offer and revisions before any other use.
            if (scope != Run.instance)
                Reset(Run.instance);
        }
        internal static void Reset(Run run)
        {
            ledger.Reset();
            visibleOffer = null;
            pickerId = 0;
            // Zeroing replicaRevision lets a client accept the new run's first snapshot even
            // though its revision starts low again.
            revision = replicaRevision = 0;
            scope = run;
            nextSnapshot = 0;
            Changed?.Invoke();
        }
        internal static void Tick()
        {
            if (!NetworkServer.active || !Run.instance) return;
            EnsureScope();
            // Unscaled time keeps resends going while the game is paused or slowed. Example: a
            // send at 10.0 sets the next one for 12.0, and calls before then return here.
            if (Time.unscaledTime < nextSnapshot)
                return;
            nextSnapshot = Time.unscaledTime + 2f;
            SendSnapshot();
        }
        private static void Publish()
        {
            // Clients never bump revision, so only the server's counter decides ordering.
            if (!NetworkServer.active) return;
            ++revision; Changed?.Invoke(); SendSnapshot();
        }
        private static void SendSnapshot()
        {
            // Single-player sessions have no remote clients, so nothing is sent.
            if (!Run.instance || !NetworkServer.active || RoR2Application.isInSinglePlayer) return;
            new GrowthSnapshot(Run.instance.netId.Value, revision, ledger.Pools, pickerId, visibleOffer)
                .Send(R2API.Networking.NetworkDestination.Clients);
        }
        private static void Receive(GrowthSnapshotData message)
        {
            // The host already holds the real state, and a snapshot for a different run id is
            // ignored.
            if (NetworkServer.active || !Run.instance || Run.instance.netId.Value != message.RunId)
                return;
            EnsureScope();
            // Equal revisions are still applied because periodic resends repeat the current
            // revision. Example: with replicaRevision 4, revision 3 is dropped; revision 4
            // refreshes data silently unless the picker differs; revision 5 raises Changed.
            if (message.Revision < replicaRevision) return;
            bool visualChanged = message.Revision != replicaRevision ||
                                 pickerId != message.PickerId;
            replicaRevision = message.Revision;
            // Replace clears first, so pools missing from the snapshot disappear locally.
            ledger.Replace(message.Pools);
            pickerId = message.PickerId;
            visibleOffer = message.Offer;
            if (visualChanged) Changed?.Invoke();
        }

        public sealed class GrowthSnapshot : INetMessage
        {
            /// <summary>
            /// Stays empty until Deserialize fills it on the receiving side.
            /// </summary>
            private GrowthSnapshotData data = new GrowthSnapshotData();
            public GrowthSnapshot()
            {
            }

            internal GrowthSnapshot(uint run, uint revision, IReadOnlyDictionary<uint, AttributePool> pools,
                                    uint picker, FrozenOffer offer)
            {
                // Pools are copied, so later ledger commits do not alter a snapshot already built.
                // The offer is held by reference, and its Consumed flag is read at encode time.
                data = new GrowthSnapshotData
                {
                    RunId = run,
                    Revision = revision,
                    Pools = pools.ToDictionary(p => p.Key, p => p.Value),
                    PickerId = picker,
                    Offer = offer,
                };
            }
            public void Serialize(NetworkWriter writer)
            {
                // WriteBytesFull writes a length prefix, which ReadBytesAndSize reads back in
                // Deserialize.
                writer.WriteBytesFull(data.Encode());
            }
            public void Deserialize(NetworkReader reader)
            {
                // Decode throws on a malformed or oversized payload.
                data = GrowthSnapshotData.Decode(reader.ReadBytesAndSize());
            }
            public void OnReceived()
            {
                Receive(data);
            }
        }
    }
    /// <summary>
    /// Attached to a pickup picker panel. Each frame it labels the choice buttons with their frozen
    /// attribute roll, keeps the buttons disabled until the synced offer arrives, and lays the grid
    /// out in three columns.
    /// </summary>
    internal sealed class ChoiceRollPanel : MonoBehaviour
    {
        private RoR2.UI.PickupPickerPanel panel;
        /// <summary>
        /// Filled from pickupBaseContentReady; records which pickup each button shows.
        /// </summary>
        private readonly Dictionary<RoR2.UI.MPButton, PickupDef> candidates = new Dictionary<RoR2.UI.MPButton, PickupDef>();
        private readonly Dictionary<RoR2.UI.MPButton, RoR2.UI.HGTextMeshProUGUI> labels =
            new Dictionary<RoR2.UI.MPButton, RoR2.UI.HGTextMeshProUGUI>();
        /// <summary>
        /// Each button's interactable state from before it was disabled for syncing, restored once
        /// the offer arrives.
        /// </summary>
        private readonly Dictionary<RoR2.UI.MPButton, bool> waitingButtons = new Dictionary<RoR2.UI.MPButton, bool>();
        /// <summary>
        /// Set after the one-time panel binding and grid layout.
        /// </summary>
        private bool bound;
        private void Awake()
        {
            panel = GetComponent<RoR2.UI.PickupPickerPanel>();
            panel.pickupBaseContentReady.AddListener(CandidateReady);
        }
        private void CandidateReady(RoR2.UI.MPButton button, PickupDef pickup)
        {
            if (button && pickup != null) candidates[button] = pickup;
        }
        private void LateUpdate()
        {
            // Only pickers carrying OwnedChoiceMarker are changed; other pickers keep the stock
            // look.
            if (!panel || !panel.pickerController ||
                !panel.pickerController.GetComponent<OwnedChoiceMarker>())
                return;
            bool synced = ChoiceGrowth.TryGetOffer(panel.pickerController, out var offer);
            if (!bound)
            {
                ThreeChoiceChestsPlugin.BindLocalPanel(panel);
                var grid = panel.buttonContainer
                    ? panel.buttonContainer.GetComponent<UnityEngine.UI.GridLayoutGroup>() : null;
                // Cells of 144 by 170 in a fixed three-column grid.
                if (grid) { grid.cellSize = new Vector2(144f, 170f);
                    grid.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 3; }
                bound = true;
            }
            foreach (var pair in candidates)
            {
                var button = pair.Key;
                if (!button) continue;
                // The button's slot in the picker options is its index into the offer's rolls.
                // Buttons whose pickup is not among the options are skipped.
                int index = FindIndex(pair.Value);
                if (index < 0) continue;
                if (!synced)
                {
                    // Only the first unsynced frame records the original state, so later frames do
                    // not save the forced false.
                    if (!waitingButtons.ContainsKey(button))
                        waitingButtons[button] = button.interactable;
                    button.interactable = false;
                }
                else if (waitingButtons.TryGetValue(button, out bool needed))
                {
                    button.interactable = needed;
                    waitingButtons.Remove(button);
                }
                // Synced buttons past the offer's candidate count get no label.
                if (synced && index >= offer.Count) continue;
                // The label is created when it was never made or when its object has been
                // destroyed.
                if (!labels.TryGetValue(button, out var text) || !text)
                {
                    var go = new GameObject("FrozenAttributeRoll", typeof(RectTransform));
                    go.transform.SetParent(button.transform, false);
                    var rectTransform = (RectTransform)go.transform;
                    rectTransform.anchorMin = new Vector2(0f, 0f);
                    rectTransform.anchorMax = new Vector2(1f, 0f);
                    rectTransform.pivot = new Vector2(.5f, 0f);
                    // Anchored along the bottom edge: full width minus 4 units on each side, 72
                    // tall, raised 3 units.
                    rectTransform.sizeDelta = new Vector2(-8f, 72f);
                    rectTransform.anchoredPosition = new Vector2(0f, 3f);
                    text = go.AddComponent<RoR2.UI.HGTextMeshProUGUI>();
                    text.useLanguageDefaultFont = true;
                    if (RoR2.UI.HGTextMeshProUGUI.defaultLanguageFont) text.font = RoR2.UI.HGTextMeshProUGUI.defaultLanguageFont;
                    text.fontSize = 18f; text.richText = true;
                    text.raycastTarget = false; text.alignment = TMPro.TextAlignmentOptions.Center;
                    labels[button] = text;
                    // The icon moves to the top center at 80 by 80 to leave room for the label
                    // below it.
                    if (button.transform.Find("Icon") is RectTransform icon)
                    {
                        icon.anchorMin = icon.anchorMax = new Vector2(.5f, 1f);
                        icon.pivot = new Vector2(.5f, 1f);
                        icon.sizeDelta = new Vector2(80f, 80f);
                        icon.anchoredPosition = new Vector2(0f, -8f);
                    }
                }
                var pickup = pair.Value;
                string name = Language.GetString(pickup.nameToken);
                // Until the offer is synced, a placeholder picked by the current language stands
                // in for the roll.
                string attribute = synced ? offer[index].RichText :
                    (Language.currentLanguageName == "zh-CN" ? "属性同步中…" : "Syncing attributes…");
                string rendered = "<size=15>" + name + "</size>\n" + attribute;
                // Assigning only on change avoids rewriting identical text every frame.
                if (text.text != rendered) text.text = rendered;
                var tooltip = button.GetComponent<RoR2.UI.TooltipProvider>();
                if (!tooltip) tooltip = button.gameObject.AddComponent<RoR2.UI.TooltipProvider>();
                var item = ItemCatalog.GetItemDef(pickup.itemIndex);
                var equipment = EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex);
                string effect = ThreeChoiceShortTextCatalog.GetEffect(item, equipment);
                tooltip.overrideTitleText = name;
                // The tooltip body repeats the roll and adds the item or equipment effect text.
                tooltip.overrideBodyText = attribute + "\n" + effect;
                tooltip.disableTitleRichText = tooltip.disableBodyRichText = false;
                tooltip.AllowTooltipOnNavigationSelect = false; tooltip.extraUIDisplayPrefab = null;
            }
        }
        private int FindIndex(PickupDef pickup)
        {
            // Matches by the PickupDef from the catalog; returns -1 when options are null or
            // nothing matches.
            var options = panel.pickerController.options;
            if (options == null) return -1;
            for (int i = 0; i < options.Length; ++i)
                if (PickupCatalog.GetPickupDef(options[i].pickup.pickupIndex) == pickup) return i;
            return -1;
        }
        private void OnDestroy()
        {
            if (panel) panel.pickupBaseContentReady.RemoveListener(CandidateReady);
            // Called whether or not panel still exists.
            ThreeChoiceChestsPlugin.LocalPanelEnded(panel);
        }
    }
}
