// Stand-in for the game's run (RoR2.Run) and its network manager's stop events
// (RoR2.Networking.NetworkManagerSystem).
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public readonly List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableEquipmentDropList = new List<PickupIndex>();

        // The run holds every item of the three tiers and every equipment of the catalogs.
        private void Awake()
        {
            instance = this;
            foreach (ItemDef item in ItemCatalog.itemDefs)
            {
                List<PickupIndex> list = item.tier == ItemTier.Tier1 ? availableTier1DropList
                    : item.tier == ItemTier.Tier2 ? availableTier2DropList
                    : item.tier == ItemTier.Tier3 ? availableTier3DropList : null;
                list?.Add(PickupCatalog.FindPickupIndex(item.itemIndex));
            }
            foreach (EquipmentDef equipment in EquipmentCatalog.equipmentDefs)
                availableEquipmentDropList.Add(PickupCatalog.FindPickupIndex(equipment.equipmentIndex));
        }

        private void Start()
        {
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public static event Action onStopClientGlobal;
        public static event Action onStopServerGlobal;

        // The host stops: the server's stop is announced while it is still active, then the
        // client's; then the server is down.
        public static void StopHost()
        {
            onStopServerGlobal?.Invoke();
            onStopClientGlobal?.Invoke();
            NetworkServer.active = false;
        }
    }
}
