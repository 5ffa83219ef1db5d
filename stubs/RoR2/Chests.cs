// Stand-in for the game's purchase and drop path (RoR2): PurchaseInteraction, ChestBehavior,
// PickupDropletController and GenericPickupController with its private grant.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class PurchaseInteraction : NetworkBehaviour
    {
        public int cost;
        public bool available = true;
        public Interactor lastActivator;

        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body && body.master && body.master.money >= cost;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            On.RoR2.PurchaseInteraction.Chain(Purchase)(this, activator);
        }

        // The game's own purchase: an available, affordable one is paid, records its buyer and
        // opens the chest.
        private static void Purchase(PurchaseInteraction self, Interactor activator)
        {
            if (!self.available || !self.CanBeAffordedByInteractor(activator)) return;
            activator.GetComponent<CharacterBody>().master.money -= (uint)self.cost;
            self.available = false;
            self.lastActivator = activator;
            ChestBehavior chest = self.GetComponent<ChestBehavior>();
            if (chest) chest.Open();
        }
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public ItemTier dropTier;
        public ItemTag requiredItemTag;
        public bool dropsEquipment;
        public int dropCount = 1;
        // The pickup of the next drop; a drop without one rolls its own.
        public PickupIndex dropPickup = PickupIndex.none;

        public void Open()
        {
            BaseItemDrop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BaseItemDrop()
        {
            for (int i = 0; i < dropCount; i++)
            {
                PickupIndex pickup = dropPickup.isValid ? dropPickup : Roll();
                dropPickup = PickupIndex.none;
                if (!pickup.isValid) continue;
                GenericPickupController.CreatePickupInfo info = new GenericPickupController.CreatePickupInfo
                {
                    pickup = new UniquePickup(pickup),
                    rotation = Quaternion.identity,
                    chest = this
                };
                PickupDropletController.CreatePickupDroplet(info, transform.position + new Vector3(0f, 1f, 0f), new Vector3(0f, 20f, 0f));
            }
        }

        // A pickup of the chest's tier (or an equipment) from the run's drop lists, with its tag.
        private PickupIndex Roll()
        {
            if (!Run.instance) return PickupIndex.none;
            List<PickupIndex> source = dropsEquipment ? Run.instance.availableEquipmentDropList
                : dropTier == ItemTier.Tier3 ? Run.instance.availableTier3DropList
                : dropTier == ItemTier.Tier2 ? Run.instance.availableTier2DropList : Run.instance.availableTier1DropList;
            List<PickupIndex> matching = source.FindAll(pickup => dropsEquipment ||
                ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup).itemIndex).ContainsTag(requiredItemTag));
            return matching.Count == 0 ? PickupIndex.none : matching[Random.Range(0, matching.Count)];
        }
    }

    public static class PickupDropletController
    {
        // The droplet lands at once: its pickup is left on the ground where it was created.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            pickupInfo.position = position;
            GenericPickupController.CreatePickup(ref pickupInfo);
        }
    }

    public class GenericPickupController : NetworkBehaviour
    {
        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup pickup;
            public ChestBehavior chest;
        }

        public UniquePickup pickup;
        private bool consumed;

        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo)
        {
            GameObject gameObject = new GameObject("GenericPickup");
            gameObject.transform.position = createPickupInfo.position;
            gameObject.transform.rotation = createPickupInfo.rotation;
            GenericPickupController controller = gameObject.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            NetworkServer.Spawn(gameObject);
            return controller;
        }

        // The game's grant: the item, or the equipment, goes to the body's inventory and the
        // pickup is used up.
        private void AttemptGrant(CharacterBody body)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (consumed || def == null || !body || !body.inventory) return;
            if (def.itemIndex != ItemIndex.None) body.inventory.GiveItem(def.itemIndex);
            else body.inventory.SetEquipmentIndex(def.equipmentIndex);
            consumed = true;
            Object.Destroy(gameObject);
        }
    }
}
