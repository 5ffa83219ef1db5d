/*
 * Turns drops from marked chests into a server-side choice of up to three pickups, with one
 * hidden, networked picker open at a time. At load, chest prefabs get a marker and a category, and
 * a Harmony prefix on CreatePickupDroplet turns each marked drop into a PendingChoice in a static
 * FIFO queue. OpenNextPendingChoice spawns a picker for the head entry and records it in
 * currentChoice and pickerActive. The per-frame server watchdog requeues or cancels choices whose
 * owner or picker is gone, and takes the prompt back for the owner. A selection passes
 * ValidateOwnedSelectionPatch, then GrantSelected, then CompleteChoice, which opens the next entry
 * one frame later. On clients, localChoice tracks the bound panel and hides it while the
 * scoreboard is open; run start, run end and network stop reset all of this static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;

namespace ThreeChoiceChests
{
    /// <summary>
    /// Declares a dependency on the R2API prefab module because PrefabAPI clones the command cube
    /// and registers the clone as a network prefab in Awake.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.prefab")]
    public class ThreeChoiceChestsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.local.threechoicechests";
        public const string PluginName = "ThreeChoiceChests";
        public const string PluginVersion = "1.3.2";

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches applied under this plugin's id.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// A clone of the command cube, hidden and registered for networking. If the base asset
        /// fails to load, Awake returns before any hook or patch is installed, so this clone is
        /// never instantiated.
        /// </summary>
        private static GameObject commandCubePrefab;
        /// <summary>
        /// FIFO of rewards waiting for a picker. Entries whose owner is not ready are dequeued and
        /// put back at the tail, so their order can rotate.
        /// </summary>
        private static readonly Queue<PendingChoice> pendingChoices = new Queue<PendingChoice>();
        /// <summary>
        /// True from just before a picker spawns until CompleteChoice or the watchdog tears it
        /// down. OpenNextPendingChoice checks it so the server has at most one picker open.
        /// </summary>
        private static bool pickerActive;
        /// <summary>
        /// Counter used only in the capture log line; it is never reset, so the order keeps
        /// counting across runs.
        /// </summary>
        private static long rewardEnqueueOrder;
        /// <summary>
        /// The server's open choice; null when no picker is open.
        /// </summary>
        private static ActiveChoice currentChoice;
        /// <summary>
        /// The choice whose panel is shown on this machine. On a host it is usually the same object
        /// as currentChoice. On a pure client it is built in BindLocalPanel with no pending data.
        /// </summary>
        private static ActiveChoice localChoice;
        private static ThreeChoiceChestsPlugin instance;
        /// <summary>
        /// Client-side UI code works on the local binding when one exists and falls back to the
        /// server's choice otherwise.
        /// </summary>
        private static ActiveChoice UIChoice => localChoice ?? currentChoice;

        /// <summary>
        /// Mutable state for one open picker, shared by the server flow (pending, awarding,
        /// selectedIndex, restoring) and the client panel flow (panelState).
        /// </summary>
        private sealed class ActiveChoice
        {
            public PickupPickerController picker;
            public NetworkUIPromptController prompt;
            public PendingChoice pending;
            public CharacterMaster ownerMaster;
            /// <summary>
            /// Stays -1 until ValidateOwnedSelectionPatch accepts an index; GrantSelected refuses
            /// to grant while it is negative.
            /// </summary>
            public int selectedIndex = -1;
            /// <summary>
            /// Set once and never cleared. Every callback and coroutine checks it so that work
            /// arriving late on a finished choice is ignored.
            /// </summary>
            public bool completed;
            /// <summary>
            /// Guards against running two RestoreChoiceAfterDisplayEnd coroutines for the same
            /// choice; the coroutine's finally block clears it.
            /// </summary>
            public bool restoring;
            public ChoicePanelState panelState;
            /// <summary>
            /// Set by ValidateOwnedSelectionPatch and cleared in GrantSelected's finally block.
            /// While it is set, the watchdog leaves the choice alone and further selections are
            /// rejected.
            /// </summary>
            public bool awarding;
        }

        /// <summary>
        /// Silently does nothing when the plugin instance is gone, so static code can log without
        /// checking.
        /// </summary>
        internal static void WriteLog(string message)
        {
            instance?.Logger.LogInfo(message);
        }

        /// <summary>
        /// Sets instance first because WriteLog and every coroutine start depend on it. It then
        /// tags the chest prefabs, prepares the picker prefab, and only after that installs hooks
        /// and patches. A failed prefab load therefore leaves the game unpatched.
        /// </summary>
        void Awake()
        {
            instance = this;
            // Runs before anything else is installed; what it checks is defined by
            // OwnedPickupGrant.
            OwnedPickupGrant.Validate();
            SelectionProtection.Install();

            // Tags are added to the loaded prefab assets themselves, so every chest spawned from
            // them later carries the marker and its category.
            MarkChest("RoR2/Base/Chest1/Chest1.prefab", ThreeChoiceChestCategory.General);
            MarkChest("RoR2/Base/CategoryChest/CategoryChestDamage.prefab", ThreeChoiceChestCategory.Damage);
            MarkChest("RoR2/Base/CategoryChest/CategoryChestHealing.prefab", ThreeChoiceChestCategory.Healing);
            MarkChest("RoR2/Base/CategoryChest/CategoryChestUtility.prefab", ThreeChoiceChestCategory.Utility);
            MarkChest("RoR2/DLC1/CategoryChest2/CategoryChest2Damage Variant.prefab", ThreeChoiceChestCategory.Damage);
            MarkChest("RoR2/DLC1/CategoryChest2/CategoryChest2Healing Variant.prefab", ThreeChoiceChestCategory.Healing);
            MarkChest("RoR2/DLC1/CategoryChest2/CategoryChest2Utility Variant.prefab", ThreeChoiceChestCategory.Utility);
            MarkChest("RoR2/Base/Chest2/Chest2.prefab", ThreeChoiceChestCategory.General);
            MarkChest("RoR2/Base/GoldChest/GoldChest.prefab", ThreeChoiceChestCategory.General);
            MarkChest("RoR2/Base/Chest1StealthedVariant/Chest1StealthedVariant.prefab", ThreeChoiceChestCategory.General);
            MarkChest("RoR2/Base/EquipmentBarrel/EquipmentBarrel.prefab", ThreeChoiceChestCategory.General);

            // WaitForCompletion blocks Awake until the asset is loaded.
            GameObject commandCubeBase = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Command/CommandCube.prefab").WaitForCompletion();
            if (commandCubeBase == null)
            {
                Logger.LogError("Could not load CommandCube prefab.");
                return;
            }

            // Works on a clone so the game's own command cube prefab keeps its appearance and
            // behaviour.
            commandCubePrefab = PrefabAPI.InstantiateClone(commandCubeBase, "ThreeChoiceFrozenRollPicker", false);
            // This marker separates these pickers from real command cubes. BindLocalPanel and
            // OwnedPickerDistancePatch act only on objects that carry it.
            commandCubePrefab.AddComponent<OwnedChoiceMarker>();
            // Hiding is done on the prefab and again on every instance in OpenNextPendingChoice.
            HideCommandCubePrefab(commandCubePrefab);
            PrefabAPI.RegisterNetworkPrefab(commandCubePrefab);

            // Records who bought a marked chest, as a fallback activator when no reward batch
            // exists.
            On.RoR2.PurchaseInteraction.OnInteractionBegin += PurchaseInteraction_OnInteractionBegin;

            harmony = new Harmony(PluginGUID);
            harmony.PatchAll(typeof(CreatePickupDropletPatch));
            harmony.PatchAll(typeof(ChestRewardCapture));
            harmony.PatchAll(typeof(OwnedPickerDistancePatch));
            harmony.PatchAll(typeof(PreserveChoicePanelPatch));
            harmony.PatchAll(typeof(BindChoicePanelPatch));
            harmony.PatchAll(typeof(ScoreboardOpenedPatch));
            harmony.PatchAll(typeof(ScoreboardClosedPatch));
            harmony.PatchAll(typeof(GuardHiddenChoiceInputPatch));
            harmony.PatchAll(typeof(HideOwnedCommandInspectionPatch));
            harmony.PatchAll(typeof(ValidateOwnedSelectionPatch));
            harmony.PatchAll(typeof(AttachChoiceTooltipPanelPatch));
            harmony.PatchAll(typeof(RecordChoiceButtonIndexPatch));
            harmony.PatchAll(typeof(GuardOwnedInteractionPatch));
            Run.onRunStartGlobal += RunStarted;
            Run.onRunDestroyGlobal += RunDestroyed;
            NetworkManagerSystem.onStopClientGlobal += NetworkStopped;
            NetworkManagerSystem.onStopServerGlobal += NetworkStopped;
            // When the plugin loads during a run already in progress on the server, RunStarted
            // will not fire for that run, so the run scope is opened here.
            if (NetworkServer.active && Run.instance) ChoiceExtensionRuntime.BeginRun(Run.instance);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Repeats ResetChoiceState's teardown, without SelectionProtection.Clear or opening a new
        /// run scope, after detaching every hook so nothing re-enters during teardown.
        /// </summary>
        void OnDestroy()
        {
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= PurchaseInteraction_OnInteractionBegin;
            harmony?.UnpatchSelf();
            Run.onRunStartGlobal -= RunStarted;
            Run.onRunDestroyGlobal -= RunDestroyed;
            NetworkManagerSystem.onStopClientGlobal -= NetworkStopped;
            NetworkManagerSystem.onStopServerGlobal -= NetworkStopped;
            SelectionProtection.Uninstall();
            ChoiceExtensionRuntime.CloseScope(ChoiceCancellationReason.PluginUnloaded);

            // Marking the choice completed before the picker is destroyed makes late onDisplayEnd
            // callbacks and GrantSelected calls return early.
            if (currentChoice != null) currentChoice.completed = true;
            UIChoice?.panelState?.SetHidden(false);
            if (NetworkServer.active && currentChoice?.picker != null)
                NetworkServer.Destroy(currentChoice.picker.gameObject);

            pendingChoices.Clear();
            pickerActive = false;
            currentChoice = null;
            localChoice = null;
            ChoiceExtensionRuntime.Flush();
            instance = null;
        }

        /// <summary>
        /// Order matters here. The extension scope is closed first, and the choice is marked
        /// completed before its picker is destroyed. The panel is unhidden so a hidden panel is not
        /// left behind. Queued rewards are dropped from the queue without individual Cancel calls.
        /// A new run scope opens only when a run is passed in, and Flush comes last.
        /// </summary>
        private static void ResetChoiceState(ChoiceCancellationReason reason, Run newRun = null)
        {
            ChoiceExtensionRuntime.CloseScope(reason);
            if (currentChoice != null) currentChoice.completed = true;
            UIChoice?.panelState?.SetHidden(false);
            if (NetworkServer.active && currentChoice?.picker != null)
                NetworkServer.Destroy(currentChoice.picker.gameObject);
            pendingChoices.Clear();
            pickerActive = false;
            currentChoice = null;
            localChoice = null;
            SelectionProtection.Clear();
            // Unity's bool conversion skips null or destroyed runs, so only RunStarted opens a new
            // scope.
            if (newRun) ChoiceExtensionRuntime.BeginRun(newRun);
            ChoiceExtensionRuntime.Flush();
        }

        private static void RunStarted(Run run)
        {
            ResetChoiceState(ChoiceCancellationReason.NewRun, run);
        }

        private static void RunDestroyed(Run run)
        {
            ResetChoiceState(ChoiceCancellationReason.RunDestroyed);
        }

        private static void NetworkStopped()
        {
            ResetChoiceState(ChoiceCancellationReason.NetworkStopped);
        }

        /// <summary>
        /// Runs on every peer. Panel sync and local cleanup happen everywhere; the watchdog and
        /// server-side protection run only when this peer is the server.
        /// </summary>
        void Update()
        {
            SyncChoicePanel(UIChoice);
            // The Unity null check becomes true once the server destroys the picker, which
            // releases the local binding even if no panel-end callback arrives.
            if (localChoice != null && !localChoice.picker)
                LocalPanelEnded(localChoice.panelState?.panel);
            if (NetworkServer.active)
            {
                ServerWatchdog();
                SelectionProtection.Tick();
            }
        }

        void LateUpdate()
        {
            SelectionProtection.LateTick();
        }

        /// <summary>
        /// Called after a picker's display begins. Panels of ordinary command cubes, and prompts
        /// with no participant, are ignored. An existing choice that owns this picker is reused;
        /// otherwise a client-only choice is built from the prompt's current participant. The panel
        /// state is rebuilt only when the panel object changed, so its hidden flag survives a
        /// rebind of the same panel.
        /// </summary>
        internal static void BindLocalPanel(PickupPickerPanel panel)
        {
            if (!panel || !panel.pickerController || !panel.pickerController.GetComponent<OwnedChoiceMarker>()) return;

            PickupPickerController picker = panel.pickerController;
            NetworkUIPromptController prompt = picker.GetComponent<NetworkUIPromptController>();
            if (!prompt || !prompt.currentParticipantMaster) return;

            ActiveChoice choice = OwnsPicker(localChoice, picker)
                ? localChoice
                : OwnsPicker(currentChoice, picker)
                    ? currentChoice
                    : new ActiveChoice
                    {
                        picker = picker,
                        prompt = prompt,
                        ownerMaster = prompt.currentParticipantMaster
                    };
            localChoice = choice;
            if (choice.panelState == null || choice.panelState.panel != panel)
                choice.panelState = new ChoicePanelState(panel);
            SelectionProtection.SetLocalSelecting(choice.ownerMaster, true);
            SyncChoicePanel(choice);
        }

        /// <summary>
        /// A call for a panel other than the bound one is ignored. With nothing bound, the call
        /// still clears the local selecting flag.
        /// </summary>
        internal static void LocalPanelEnded(PickupPickerPanel panel)
        {
            if (localChoice != null && localChoice.panelState?.panel != panel) return;

            localChoice = null;
            SelectionProtection.SetLocalSelecting(null, false);
        }

        /// <summary>
        /// Linear scan of network users. A null or destroyed master is treated as disconnected,
        /// because CharacterMaster uses Unity's null comparison.
        /// </summary>
        private static bool OwnerConnected(CharacterMaster master)
        {
            return master != null && NetworkUser.readOnlyInstancesList.Any(user => user && user.master == master);
        }

        /// <summary>
        /// Two cases end the choice. The first is an owner who is gone, dead, or has no body, and
        /// the second is a destroyed picker or prompt. In either case the prompt is released, the
        /// picker destroyed and the display released. The same pending entry, with its options
        /// unchanged, is requeued if the owner is still connected and cancelled otherwise. For
        /// example, an owner who dies mid-choice is still connected, so the entry waits in the
        /// queue until OpenNextPendingChoice finds a living body.
        /// </summary>
        private static void ServerWatchdog()
        {
            ActiveChoice choice = currentChoice;
            // A grant in progress must finish before the watchdog may tear the choice down.
            if (choice != null && choice.awarding) return;
            if (choice != null && !choice.completed)
            {
                CharacterBody body = choice.ownerMaster ? choice.ownerMaster.GetBody() : null;
                bool ownerLost = !OwnerConnected(choice.ownerMaster) ||
                                 !body || !body.healthComponent || !body.healthComponent.alive;
                if (ownerLost || !choice.picker || !choice.prompt)
                {
                    choice.completed = true;
                    SelectionProtection.SetServerSelecting(choice.ownerMaster, false);
                    if (choice.prompt) choice.prompt.SetParticipantMaster(null);
                    if (choice.picker) NetworkServer.Destroy(choice.picker.gameObject);
                    ChoiceExtensionRuntime.ReleaseDisplay(choice.pending.extensionReward);
                    if (OwnerConnected(choice.ownerMaster)) pendingChoices.Enqueue(choice.pending);
                    else ChoiceExtensionRuntime.Cancel(choice.pending.extensionReward, ChoiceCancellationReason.OwnerDisconnected);
                    currentChoice = null;
                    pickerActive = false;
                    ChoiceExtensionRuntime.Flush();
                }
                else
                {
                    // False when another player or nobody holds the prompt, for example after the
                    // owner closed the panel. That starts a coroutine that hands the prompt back
                    // to the owner.
                    bool ownerDisplaying = choice.prompt.currentParticipantMaster == choice.ownerMaster;
                    SelectionProtection.SetServerSelecting(choice.ownerMaster, ownerDisplaying);
                    if (!ownerDisplaying && !choice.restoring && instance != null)
                    {
                        choice.restoring = true;
                        instance.StartCoroutine(RestoreChoiceAfterDisplayEnd(choice));
                    }
                }
            }

            // Runs every frame, even with no current choice, so entries waiting for a respawn or a
            // loading client are retried until they can open.
            if (!pickerActive) OpenNextPendingChoice();
        }

        /// <summary>
        /// The Unity comparison on the picker makes a destroyed picker count as not owned, as does
        /// a completed choice.
        /// </summary>
        private static bool OwnsPicker(ActiveChoice choice, PickupPickerController picker)
        {
            return choice != null && !choice.completed && choice.picker != null && choice.picker == picker;
        }

        /// <summary>
        /// Finds the local user whose body belongs to whoever currently holds the prompt, which is
        /// not necessarily the owner. It returns null on a peer with no matching local user.
        /// </summary>
        private static HUD GetChoiceHud(ActiveChoice choice)
        {
            LocalUser localUser = choice?.prompt != null
                ? LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(
                    user => user?.cachedBody && user.cachedBody.master == choice.prompt.currentParticipantMaster)
                : null;
            return localUser?.cameraRigController?.hud;
        }

        private static bool IsChoiceScoreboardOpen(ActiveChoice choice)
        {
            HUD hud = GetChoiceHud(choice);
            return hud != null && hud.scoreboardPanel != null && hud.scoreboardPanel.activeInHierarchy;
        }

        /// <summary>
        /// Only the choice currently returned by UIChoice is synced. Its panel is hidden exactly
        /// while the matching HUD's scoreboard is active.
        /// </summary>
        private static void SyncChoicePanel(ActiveChoice choice)
        {
            if (choice == null || choice.completed || !ReferenceEquals(choice, UIChoice)) return;
            choice.panelState?.SetHidden(IsChoiceScoreboardOpen(choice));
        }

        /// <summary>
        /// Changes the shared prefab asset. An existing marker is reused, so a second call for the
        /// same address overwrites the category.
        /// </summary>
        void MarkChest(string address, ThreeChoiceChestCategory category)
        {
            GameObject chest = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            if (chest == null) { Logger.LogError("Could not load chest prefab: " + address); return; }
            var marker = chest.GetComponent<ThreeChoiceChestMarker>();
            if (marker == null) marker = chest.AddComponent<ThreeChoiceChestMarker>();
            marker.category = category;
        }

        /// <summary>
        /// The interactor is stored only when it can afford the purchase, and it is stored before
        /// the original handler runs.
        /// </summary>
        private static void PurchaseInteraction_OnInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            ThreeChoiceChestMarker marker = self.GetComponent<ThreeChoiceChestMarker>();
            if (marker != null && self.CanBeAffordedByInteractor(activator)) marker.lastInteractor = activator;
            orig(self, activator);
        }

        /// <summary>
        /// Returns true only when the drop was turned into a queued choice; the droplet prefix then
        /// skips the real droplet. Any failed check returns false, and the chest drops normally.
        /// The owner comes from the capture batch when one exists, otherwise from the interactor's
        /// body.
        /// </summary>
        private static bool TryCreateThreeChoicePicker(ref GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position)
        {
            if (!NetworkServer.active) return false;

            ChestBehavior chest = pickupInfo.chest;
            if (chest == null) return false;

            ThreeChoiceChestMarker marker = chest.GetComponent<ThreeChoiceChestMarker>();
            if (marker == null) return false;

            ChestRewardCapture.Batch batch = marker.rewardBatch;
            Interactor interactor = batch != null ? batch.activator : marker.lastInteractor;
            if (!interactor) return false;

            UniquePickup firstPickup = pickupInfo.pickup;
            if (!firstPickup.isValid) return false;

            PickupPickerController.Option[] options = BuildThreeOptions(firstPickup, marker.category);
            if (options == null || options.Length == 0) return false;

            CharacterBody interactorBody = interactor.GetComponent<CharacterBody>();
            CharacterMaster ownerMaster = batch != null ? batch.ownerMaster : interactorBody ? interactorBody.master : null;
            if (!ownerMaster || !OwnerConnected(ownerMaster)) return false;
            // Without a batch, the stored interactor is used up so a later drop from the same
            // chest needs a new purchase to be captured.
            if (batch == null) marker.lastInteractor = null;
            ChoiceRewardRecord reward = ChoiceExtensionRuntime.CreateReward(ownerMaster, firstPickup, options);
            if (reward == null) return false;

            PendingChoice pending = new PendingChoice
            {
                firstPickup = firstPickup,
                options = options,
                activator = interactor,
                position = position,
                rotation = pickupInfo.rotation,
                ownerMaster = ownerMaster,
                extensionReward = reward
            };
            pendingChoices.Enqueue(pending);
            // Numbers the rewards captured within one batch. A chest whose batch yields two drops
            // logs 1 and then 2; a capture with no batch always logs 1.
            int rewardOrdinal = batch == null ? 1 : ++batch.captured;
            PickupDef pickupDef = PickupCatalog.GetPickupDef(firstPickup.pickupIndex);
            WriteLog($"[ThreeChoice RewardCapture] source={chest.name}/{chest.GetInstanceID()} owner={ownerMaster.netId} ownerSource={batch?.ownerSource ?? "purchase-hook"} rewardIndex={firstPickup.pickupIndex} tier={pickupDef?.itemTier} saleStar=unknown rewardOrdinal={rewardOrdinal} enqueueOrder={++rewardEnqueueOrder}");
            ChoiceExtensionRuntime.NotifyQueued(reward);
            // An idle server opens the choice immediately; otherwise it waits behind the open
            // picker.
            if (!pickerActive) OpenNextPendingChoice();
            return true;
        }

        /// <summary>
        /// Each entry is examined at most once per call because attempts is fixed at the starting
        /// count. For example, with queue [A dead owner, B ready], A goes back to the tail and B
        /// opens, leaving [A]. Terminal entries are dropped, and entries whose owner disconnected
        /// are cancelled. For the chosen entry, the activator and position are taken again from the
        /// owner's current body, so the picker spawns at the player.
        /// </summary>
        private static void OpenNextPendingChoice()
        {
            if (!NetworkServer.active || pickerActive || pendingChoices.Count == 0) return;

            PendingChoice choice = null;
            int attempts = pendingChoices.Count;
            while (attempts-- > 0)
            {
                var candidate = pendingChoices.Dequeue();
                if (candidate.extensionReward.Terminal) continue;
                if (!OwnerConnected(candidate.ownerMaster))
                {
                    ChoiceExtensionRuntime.Cancel(candidate.extensionReward, ChoiceCancellationReason.OwnerDisconnected);
                    continue;
                }

                CharacterBody ownerBody = candidate.ownerMaster.GetBody();
                bool ownerPresent = NetworkUser.readOnlyInstancesList.Any(user =>
                    user && user.master == candidate.ownerMaster && user.serverIsClientLoaded);
                if (!ownerPresent || !ownerBody || !ownerBody.healthComponent || !ownerBody.healthComponent.alive)
                {
                    // Either wait for the original owner's client, or preserve the chest
                    // if that player has died. The reward remains reserved for that player.
                    pendingChoices.Enqueue(candidate);
                    continue;
                }

                candidate.activator = ownerBody.GetComponent<Interactor>();
                if (!candidate.activator)
                {
                    pendingChoices.Enqueue(candidate);
                    continue;
                }
                candidate.position = ownerBody.transform.position;
                choice = candidate;
                break;
            }
            // Nothing could open this time; the entries put back wait for the next watchdog pass.
            if (choice == null) { ChoiceExtensionRuntime.Flush(); return; }

            // The instance is hidden again in case spawning re-enabled any effects.
            GameObject go = UnityEngine.Object.Instantiate(commandCubePrefab, choice.position, choice.rotation);
            HideCommandCubePrefab(go);
            PickupPickerController picker = go.GetComponent<PickupPickerController>();
            PickupIndexNetworker indexNetworker = go.GetComponent<PickupIndexNetworker>();
            NetworkUIPromptController prompt = go.GetComponent<NetworkUIPromptController>();

            // With a picker-less prefab this entry is cancelled. pickerActive is still false, so
            // the recursive call moves on to the next entry.
            if (picker == null || indexNetworker == null || prompt == null)
            {
                UnityEngine.Object.Destroy(go);
                ChoiceExtensionRuntime.Cancel(choice.extensionReward, ChoiceCancellationReason.InvalidPickerPrefab);
                OpenNextPendingChoice();
                ChoiceExtensionRuntime.Flush();
                return;
            }

            // Setting the pickup before Spawn makes it part of the state clients receive when the
            // object spawns.
            indexNetworker.NetworkpickupState = choice.firstPickup;
            pickerActive = true;
            NetworkServer.Spawn(go);

            // The activator was taken from the owner's own body above, so this master matches the
            // pending owner.
            CharacterBody activatorBody = choice.activator.GetComponent<CharacterBody>();
            ActiveChoice activeChoice = new ActiveChoice
            {
                picker = picker,
                prompt = prompt,
                pending = choice,
                ownerMaster = activatorBody != null ? activatorBody.master : null
            };
            currentChoice = activeChoice;
            WriteLog($"[ThreeChoice PickerDistance] pickerId={picker.GetInstanceID()} owner={activeChoice.ownerMaster.netId} distanceCheckBypassed=true");

            // Replacing the events discards any listeners the cloned command cube carried, so
            // GrantSelected is the only handler for a selection.
            picker.onPickupSelected = new PickupPickerController.PickupIndexUnityEvent();
            picker.onUniquePickupSelected = new PickupPickerController.UniquePickupUnityEvent();
            picker.onUniquePickupSelected.AddListener(selectedPickup => GrantSelected(activeChoice, selectedPickup));

            // If the prompt's display ends on the server for any reason while the choice is still
            // open, a coroutine starts that hands the prompt back to the owner.
            prompt.onDisplayEnd += (controller, localUser, cameraRigController) =>
            {
                if (!activeChoice.completed && !activeChoice.restoring && instance != null && NetworkServer.active)
                {
                    activeChoice.restoring = true;
                    instance.StartCoroutine(RestoreChoiceAfterDisplayEnd(activeChoice));
                }
            };
            picker.SetOptionsServer(choice.options);
            // Opening is delayed by a coroutine instead of being done here; the picker stays
            // closed if the plugin instance is gone.
            if (instance != null) instance.StartCoroutine(OpenPickerAfterSpawn(picker, choice.activator));
            ChoiceExtensionRuntime.Bind(choice.extensionReward, picker);
        }

        /// <summary>
        /// Duplicate calls, calls for a choice that is no longer current, and calls on non-servers
        /// do nothing. The next queued choice opens one frame later, not within this call.
        /// </summary>
        private static void CompleteChoice(ActiveChoice choice)
        {
            if (choice.completed || !ReferenceEquals(currentChoice, choice) || !NetworkServer.active) return;

            choice.completed = true;
            SelectionProtection.SetServerSelecting(choice.ownerMaster, false);
            if (choice.prompt != null) choice.prompt.SetParticipantMaster(null);
            if (choice.picker != null) NetworkServer.Destroy(choice.picker.gameObject);
            currentChoice = null;
            pickerActive = false;

            if (instance != null) instance.StartCoroutine(OpenNextChoiceNextFrame());
        }

        /// <summary>
        /// grantAttempted becomes true only after BeginGrant succeeds. The finally block therefore
        /// reports a failed grant exactly once, whether Grant returned false or threw. For example,
        /// when Grant returns false the choice stays open with awarding cleared, so the owner can
        /// pick again. awarding is cleared and Flush runs on every path, early returns included.
        /// </summary>
        private static void GrantSelected(ActiveChoice choice, UniquePickup pickup)
        {
            bool grantAttempted = false, granted = false;
            try
            {
                if (choice.completed || !ReferenceEquals(currentChoice, choice) || !NetworkServer.active) return;
                CharacterBody body = choice.ownerMaster ? choice.ownerMaster.GetBody() : null;
                if (!body || choice.selectedIndex < 0 ||
                    !ChoiceExtensionRuntime.BeginGrant(choice.pending.extensionReward)) return;
                grantAttempted = true;
                granted = OwnedPickupGrant.Grant(body, pickup);
                if (!granted) return;
                ChoiceExtensionRuntime.FinishGrant(choice.pending.extensionReward, true, choice.selectedIndex, pickup);
                WriteLog($"[Choice Selected] owner={choice.ownerMaster.netId} pickup={pickup.pickupIndex} candidate={choice.selectedIndex}");
                CompleteChoice(choice);
            }
            catch (Exception exception)
            {
                instance?.Logger.LogError("[Choice Grant] " + exception);
            }
            finally
            {
                if (grantAttempted && !granted)
                    ChoiceExtensionRuntime.FinishGrant(choice.pending.extensionReward, false, choice.selectedIndex, pickup);
                choice.awarding = false;
                ChoiceExtensionRuntime.Flush();
            }
        }

        /// <summary>
        /// Waits briefly, then keeps reassigning the prompt to the owner's stored interactor until
        /// the owner holds it, the choice ends or the picker is gone. Each attempt is followed by a
        /// 0.1 second wait before it is checked.
        /// </summary>
        private static IEnumerator RestoreChoiceAfterDisplayEnd(ActiveChoice choice)
        {
            try
            {
                yield return new WaitForSecondsRealtime(0.1f);
                while (!choice.completed && ReferenceEquals(currentChoice, choice) &&
                       choice.picker != null && choice.prompt != null &&
                       choice.pending.activator != null && NetworkServer.active)
                {
                    // Do not regain prompt ownership while the owner is pausing or inspecting.
                    if (PauseManager.PauseScreenIsOpen() || IsChoiceScoreboardOpen(choice))
                    {
                        yield return null;
                        continue;
                    }
                    if (choice.prompt.currentParticipantMaster != choice.ownerMaster)
                        choice.prompt.SetParticipantMasterFromInteractor(choice.pending.activator);
                    yield return new WaitForSecondsRealtime(0.1f);
                    if (choice.prompt != null && choice.prompt.currentParticipantMaster == choice.ownerMaster)
                        yield break;
                }
            }
            finally
            {
                // Clearing here allows a later display end to start a fresh restore.
                choice.restoring = false;
            }
        }

        private static IEnumerator OpenNextChoiceNextFrame()
        {
            // Do not reopen choices inside the client's panel-disable callback.
            yield return null;
            OpenNextPendingChoice();
        }

        private static IEnumerator OpenPickerAfterSpawn(PickupPickerController picker, Interactor activator)
        {
            // Let the freshly-spawned networked controller settle before opening it programmatically.
            yield return new WaitForSecondsRealtime(0.1f);
            // Unity null checks also catch a picker or interactor destroyed during the wait.
            if (picker == null || activator == null) yield break;
            picker.OnInteractionBegin(activator);
        }

        /// <summary>
        /// The original drop is always the first option. For equipment, any available equipment may
        /// fill the other slots. For items, only available items of the first drop's tier that
        /// match the chest category qualify, so a tier absent from these three lists yields no
        /// extra options. The result has one to three options.
        /// </summary>
        private static PickupPickerController.Option[] BuildThreeOptions(UniquePickup firstPickup, ThreeChoiceChestCategory category)
        {
            PickupIndex firstIndex = firstPickup.pickupIndex;
            PickupDef firstDef = PickupCatalog.GetPickupDef(firstIndex);
            // Without a pickup definition or a run, the choice offers the original drop alone.
            if (firstDef == null || Run.instance == null) return MakeOptions(new List<UniquePickup> { firstPickup });

            List<PickupIndex> candidates = new List<PickupIndex>();
            if (firstDef.equipmentIndex != EquipmentIndex.None)
            {
                AddMatchingPickups(Run.instance.availableEquipmentDropList, firstDef, category, true, candidates);
            }
            else
            {
                AddMatchingPickups(Run.instance.availableTier1DropList, firstDef, category, false, candidates);
                AddMatchingPickups(Run.instance.availableTier2DropList, firstDef, category, false, candidates);
                AddMatchingPickups(Run.instance.availableTier3DropList, firstDef, category, false, candidates);
            }

            List<UniquePickup> pickups = new List<UniquePickup>();
            pickups.Add(firstPickup);
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet;
            // this keeps the original drop from appearing twice.
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                if (candidates[i].value == firstIndex.value) candidates.RemoveAt(i);
            }
            // With five candidates, two are drawn at random. With one candidate, the result has
            // two options; with none, it has only the original.
            while (pickups.Count < 3 && candidates.Count > 0)
            {
                // Remove from the pool so the same pickup cannot be offered twice.
                int poolIndex = UnityEngine.Random.Range(0, candidates.Count);
                PickupIndex chosen = candidates[poolIndex];
                candidates.RemoveAt(poolIndex);
                pickups.Add(new UniquePickup(chosen));
            }
            return MakeOptions(pickups);
        }

        /// <summary>
        /// In equipment mode, tier and category are ignored. Duplicates are filtered by a linear
        /// scan of the destination, so the list stays unique across the several source lists.
        /// </summary>
        private static void AddMatchingPickups(List<PickupIndex> source, PickupDef firstDef, ThreeChoiceChestCategory category, bool equipmentMode, List<PickupIndex> destination)
        {
            if (source == null) return;
            foreach (PickupIndex candidate in source)
            {
                PickupDef def = PickupCatalog.GetPickupDef(candidate);
                if (def == null) continue;
                if (equipmentMode)
                {
                    if (def.equipmentIndex == EquipmentIndex.None) continue;
                }
                else if (def.itemIndex == ItemIndex.None || def.itemTier != firstDef.itemTier || !MatchesCategory(def, category))
                    continue;
                bool duplicate = false;
                foreach (PickupIndex existing in destination)
                    if (existing.value == candidate.value) { duplicate = true; break; }
                if (!duplicate) destination.Add(candidate);
            }
        }

        /// <summary>
        /// General accepts everything. Any other category accepts only items whose ItemDef carries
        /// the matching tag.
        /// </summary>
        private static bool MatchesCategory(PickupDef pickupDef, ThreeChoiceChestCategory category)
        {
            if (category == ThreeChoiceChestCategory.General) return true;
            if (pickupDef.itemIndex == ItemIndex.None) return false;
            ItemDef itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
            if (itemDef == null) return false;
            switch (category)
            {
                case ThreeChoiceChestCategory.Damage: return itemDef.ContainsTag(ItemTag.Damage);
                case ThreeChoiceChestCategory.Healing: return itemDef.ContainsTag(ItemTag.Healing);
                case ThreeChoiceChestCategory.Utility: return itemDef.ContainsTag(ItemTag.Utility);
                default: return true;
            }
        }

        /// <summary>
        /// Every option is marked available; ValidateOwnedSelectionPatch still rejects an index
        /// whose option is not.
        /// </summary>
        private static PickupPickerController.Option[] MakeOptions(List<UniquePickup> pickups)
        {
            PickupPickerController.Option[] options = new PickupPickerController.Option[pickups.Count];
            for (int i = 0; i < pickups.Count; i++) options[i] = new PickupPickerController.Option { pickup = pickups[i], available = true };
            return options;
        }

        /// <summary>
        /// Includes inactive children. Renderers, lights, particles and audio are turned off so the
        /// picker can exist and network without being seen or heard.
        /// </summary>
        private static void HideCommandCubePrefab(GameObject prefab)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = particles.emission;
                emission.enabled = false;
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (var audio in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                audio.playOnAwake = false;
                audio.enabled = false;
            }
        }

        [HarmonyPatch(typeof(PickupPickerPanel), "Awake")]
        private static class AttachChoiceTooltipPanelPatch
        {
            /// <summary>
            /// Runs for every picker panel, including those of ordinary command cubes.
            /// </summary>
            private static void Postfix(PickupPickerPanel __instance)
            {
                __instance.gameObject.AddComponent<ChoiceTooltipPanel>();
            }
        }

        [HarmonyPatch(typeof(PickupPickerPanel), "OnCreateButton")]
        private static class RecordChoiceButtonIndexPatch
        {
            /// <summary>
            /// Links each created button to its index so the tooltip panel can map a button back to
            /// its option.
            /// </summary>
            private static void Postfix(PickupPickerPanel __instance, int __0, MPButton __1)
            {
                __instance.GetComponent<ChoiceTooltipPanel>()?.RecordButtonIndex(__1, __0);
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "OnInteractionBegin")]
        private static class GuardOwnedInteractionPatch
        {
            /// <summary>
            /// Only the current choice's picker is guarded. It opens only for an interactor whose
            /// body belongs to the owner, and never after completion; every other picker runs
            /// unchanged.
            /// </summary>
            private static bool Prefix(PickupPickerController __instance, Interactor __0)
            {
                ActiveChoice choice = currentChoice;
                if (choice == null || choice.picker != __instance) return true;
                CharacterBody body = __0 ? __0.GetComponent<CharacterBody>() : null;
                return !choice.completed && body && body.master == choice.ownerMaster;
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "FixedUpdateServer")]
        private static class OwnedPickerDistancePatch
        {
            /// <summary>
            /// Returning false skips the controller's own server fixed update, and that happens
            /// only when everything holds. This peer is the server, the picker is marked and owned
            /// by the open choice, its prompt is held by the owner, and the owner is connected with
            /// a body. In every other case the original runs.
            /// </summary>
            private static bool Prefix(PickupPickerController __instance)
            {
                ActiveChoice choice = currentChoice;
                return !NetworkServer.active || !__instance.GetComponent<OwnedChoiceMarker>() ||
                    !OwnsPicker(choice, __instance) || !choice.prompt ||
                    choice.prompt.currentParticipantMaster != choice.ownerMaster ||
                    !OwnerConnected(choice.ownerMaster) || !choice.ownerMaster.GetBody();
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "OnDisplayBegin")]
        private static class BindChoicePanelPatch
        {
            /// <summary>
            /// Harmony injects the controller's private panel field. Binding runs only when a panel
            /// instance exists.
            /// </summary>
            private static void Postfix(PickupPickerController __instance, PickupPickerPanel ___panelInstanceController)
            {
                if (___panelInstanceController != null) BindLocalPanel(___panelInstanceController);
            }
        }

        [HarmonyPatch(typeof(PickupPickerPanel), "DestroyIt")]
        private static class PreserveChoicePanelPatch
        {
            /// <summary>
            /// While the choice's own scoreboard is open, a destroy request on the bound panel
            /// hides it instead, so the choice survives inspection. In all other cases the normal
            /// destroy runs.
            /// </summary>
            private static bool Prefix(PickupPickerPanel __instance)
            {
                ActiveChoice choice = UIChoice;
                if (!OwnsPicker(choice, __instance.pickerController) || choice.panelState == null ||
                    choice.panelState.panel != __instance || !IsChoiceScoreboardOpen(choice)) return true;
                choice.panelState.SetHidden(true);
                return false;
            }
        }

        [HarmonyPatch(typeof(HUD), "ActivateScoreboard")]
        private static class ScoreboardOpenedPatch
        {
            /// <summary>
            /// Resyncs as soon as the matching HUD's scoreboard opens, instead of waiting for the
            /// next Update.
            /// </summary>
            private static void Postfix(HUD __instance)
            {
                ActiveChoice choice = UIChoice;
                if (GetChoiceHud(choice) == __instance) SyncChoicePanel(choice);
            }
        }

        [HarmonyPatch(typeof(HUD), "DeactivateScoreboard")]
        private static class ScoreboardClosedPatch
        {
            /// <summary>
            /// Resyncs as soon as the matching HUD's scoreboard closes, so the panel reappears at
            /// once.
            /// </summary>
            private static void Postfix(HUD __instance)
            {
                ActiveChoice choice = UIChoice;
                if (GetChoiceHud(choice) == __instance) SyncChoicePanel(choice);
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "SubmitChoice")]
        private static class GuardHiddenChoiceInputPatch
        {
            /// <summary>
            /// For the owned picker, a submit is dropped while its panel is hidden or its
            /// scoreboard is open; other pickers submit normally.
            /// </summary>
            private static bool Prefix(PickupPickerController __instance)
            {
                ActiveChoice choice = UIChoice;
                return !OwnsPicker(choice, __instance) ||
                    !(choice.panelState?.hidden ?? false) && !IsChoiceScoreboardOpen(choice);
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "GetInspectInfoProvider")]
        private static class HideOwnedCommandInspectionPatch
        {
            /// <summary>
            /// While the owner holds the prompt and has the scoreboard open, this picker offers no
            /// inspection info.
            /// </summary>
            private static void Postfix(PickupPickerController __instance, ref IInspectInfoProvider __result)
            {
                ActiveChoice choice = UIChoice;
                if (OwnsPicker(choice, __instance) &&
                    IsChoiceScoreboardOpen(choice) &&
                    choice.prompt != null && choice.ownerMaster != null &&
                    choice.prompt.currentParticipantMaster == choice.ownerMaster)
                    __result = null;
            }
        }

        [HarmonyPatch]
        private static class CreatePickupDropletPatch
        {
            /// <summary>
            /// Picks by reflection the CreatePickupDroplet overload that takes CreatePickupInfo and
            /// two Vector3 values, since matching by name alone could hit another overload.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                return typeof(PickupDropletController)
                    .GetMethods(System.Reflection.BindingFlags.Static |
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(method =>
                    {
                        if (method.Name != nameof(PickupDropletController.CreatePickupDroplet)) return false;
                        var p = method.GetParameters();
                        return p.Length == 3 && p[0].ParameterType == typeof(GenericPickupController.CreatePickupInfo) &&
                               p[1].ParameterType == typeof(Vector3) && p[2].ParameterType == typeof(Vector3);
                    });
            }

            /// <summary>
            /// The first Vector3 is passed as the spawn position and the second is not used.
            /// Returning false skips the real droplet when a picker was queued.
            /// </summary>
            private static bool Prefix(ref GenericPickupController.CreatePickupInfo __0, Vector3 __1, Vector3 __2)
            {
                return !TryCreateThreeChoicePicker(ref __0, __1);
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "HandlePickupSelected")]
        private static class ValidateOwnedSelectionPatch
        {
            /// <summary>
            /// Only the current choice's picker is checked. Selections are rejected when the choice
            /// is finished, a grant is already in progress or the reward is terminal. They are also
            /// rejected when the owner's body is dead or lacks an inventory, when the owner does
            /// not hold the prompt, or when the index is out of range or unavailable. For example,
            /// with three options only 0 to 2 pass. On success, the index is recorded and awarding
            /// is set before the original handler runs.
            /// </summary>
            private static bool Prefix(PickupPickerController __instance, int __0)
            {
                ActiveChoice choice = currentChoice;
                if (choice == null || choice.picker != __instance) return true;
                CharacterBody body = choice.ownerMaster ? choice.ownerMaster.GetBody() : null;
                if (!NetworkServer.active || choice.completed || choice.awarding ||
                    choice.pending.extensionReward.Terminal ||
                    !body || !body.healthComponent || !body.healthComponent.alive ||
                    !body.inventory ||
                    choice.prompt.currentParticipantMaster != choice.ownerMaster ||
                    __0 < 0 || __0 >= choice.pending.options.Length ||
                    !choice.pending.options[__0].available) return false;
                choice.selectedIndex = __0; choice.awarding = true; return true;
            }
        }
    }
}
