// Stand-in for the game's command picker (RoR2): PickupPickerController, its prompt controller
// (NetworkUIPromptController) and PickupIndexNetworker.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    public interface IInspectInfoProvider
    {
    }

    public class PickupIndexNetworker : NetworkBehaviour
    {
        public UniquePickup NetworkpickupState { get; set; }
    }

    public class NetworkUIPromptController : NetworkBehaviour
    {
        private LocalUser displayUser;

        public event Action<NetworkUIPromptController, LocalUser, CameraRigController> onDisplayBegin;
        public event Action<NetworkUIPromptController, LocalUser, CameraRigController> onDisplayEnd;

        public CharacterMaster currentParticipantMaster { get; private set; }

        public void SetParticipantMasterFromInteractor(Interactor interactor)
        {
            CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            SetParticipantMaster(body ? body.master : null);
        }

        // A change of participant ends the display of the old one and, when the new one is a
        // local user's master, begins it for that user.
        public void SetParticipantMaster(CharacterMaster newParticipantMaster)
        {
            if (ReferenceEquals(newParticipantMaster, currentParticipantMaster)) return;
            currentParticipantMaster = newParticipantMaster;
            if (displayUser != null)
            {
                LocalUser ended = displayUser;
                displayUser = null;
                onDisplayEnd?.Invoke(this, ended, ended.cameraRigController);
            }
            LocalUser localUser = newParticipantMaster
                ? LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(user => user.cachedMaster == newParticipantMaster)
                : null;
            if (localUser == null) return;
            displayUser = localUser;
            onDisplayBegin?.Invoke(this, localUser, localUser.cameraRigController);
        }
    }

    public class PickupPickerController : NetworkBehaviour, IInspectInfoProvider
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public class PickupIndexUnityEvent : UnityEvent<int>
        {
        }

        public class UniquePickupUnityEvent : UnityEvent<UniquePickup>
        {
        }

        public Option[] options = new Option[0];
        public PickupIndexUnityEvent onPickupSelected = new PickupIndexUnityEvent();
        public UniquePickupUnityEvent onUniquePickupSelected = new UniquePickupUnityEvent();
        public float cutoffDistance = 10f;
        private NetworkUIPromptController networkUIPromptController;
        private PickupPickerPanel panelInstanceController;

        private void Awake()
        {
            networkUIPromptController = GetComponent<NetworkUIPromptController>();
            networkUIPromptController.onDisplayBegin += OnDisplayBegin;
            networkUIPromptController.onDisplayEnd += OnDisplayEnd;
        }

        public void SetOptionsServer(Option[] newOptions)
        {
            options = newOptions;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            networkUIPromptController.SetParticipantMasterFromInteractor(activator);
        }

        private void FixedUpdate()
        {
            if (NetworkServer.active) FixedUpdateServer();
        }

        // A participant without a body, or too far away, loses the prompt.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdateServer()
        {
            CharacterMaster participant = networkUIPromptController.currentParticipantMaster;
            if (!participant) return;
            CharacterBody body = participant.GetBody();
            if (!body || (body.transform.position - transform.position).sqrMagnitude > cutoffDistance * cutoffDistance)
                networkUIPromptController.SetParticipantMaster(null);
        }

        // The panel is built for the local user: one button an option.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisplayBegin(NetworkUIPromptController promptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            // The game instantiates the controller's panel prefab. Here a bare panel is put
            // together from components and handed to PickupPickerPanel.
            GameObject panelObject = new GameObject("PickupPickerPanel", typeof(RectTransform), typeof(MPEventSystemLocator),
                typeof(GraphicRaycaster), typeof(UILayerKey), typeof(HGGamepadInputEvent));
            panelObject.GetComponent<MPEventSystemLocator>().eventSystem = localUser.eventSystem;
            panelObject.transform.SetParent(cameraRigController.hud.transform, false);
            PickupPickerPanel panel = panelObject.AddComponent<PickupPickerPanel>();
            panel.pickerController = this;
            panel.SetPickupOptions(options);
            panelInstanceController = panel;
        }

        private void OnDisplayEnd(NetworkUIPromptController promptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            if (panelInstanceController) panelInstanceController.DestroyIt();
            panelInstanceController = null;
        }

        // The host is the server, so a submission is handled at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitChoice(int choiceIndex)
        {
            HandlePickupSelected(choiceIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IInspectInfoProvider GetInspectInfoProvider()
        {
            return this;
        }

        // A valid, available option raises both selection events.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandlePickupSelected(int choiceIndex)
        {
            if (!NetworkServer.active || choiceIndex < 0 || choiceIndex >= options.Length || !options[choiceIndex].available) return;
            onPickupSelected.Invoke(options[choiceIndex].pickup.pickupIndex.value);
            onUniquePickupSelected.Invoke(options[choiceIndex].pickup);
        }
    }
}
