/*
 * Tests the capture of chest purchases: a marked chest queues a choice reward instead of dropping,
 * offering the rolled pickup first and then others of its tier; one interaction that drops twice
 * gives two rewards; unmarked chests, refused purchases and disconnected buyers keep the normal
 * drop. BuyAll records the queued snapshots while the purchases run.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 2: chest capture.
    public class CaptureTests
    {
        private static PickupDef Def(ChoiceCandidate candidate) => PickupCatalog.GetPickupDef(candidate.Pickup.pickupIndex);

        /// <summary>
        /// Unsubscribes in finally because the event is static and a leftover handler would record
        /// rewards of later tests; the snapshots come back in queue order.
        /// </summary>
        private static List<ChoiceSnapshot> BuyAll(CharacterMaster buyer, params (string, PickupIndex)[] purchases)
        {
            List<ChoiceSnapshot> queued = new List<ChoiceSnapshot>();
            System.Action<ChoiceSnapshot> record = queued.Add;
            ChoiceExtensionApi.RewardQueued += record;
            try
            {
                foreach ((string address, PickupIndex drop) in purchases) Play.Buy(buyer, address, drop);
            }
            finally
            {
                ChoiceExtensionApi.RewardQueued -= record;
            }
            return queued;
        }

        [Fact]
        public void A_bought_chest_offers_the_rolled_pickup_then_distinct_others_of_its_tier_and_category()
        {
            Play.Start();
            CharacterMaster buyer = Play.Player();
            List<ChoiceSnapshot> queued = BuyAll(buyer,
                (Play.Chest1, Play.Item("Syringe")),
                ("RoR2/Base/Chest2/Chest2.prefab", Play.Item("Feather")),
                ("RoR2/Base/CategoryChest/CategoryChestHealing.prefab", Play.Item("Medkit")),
                ("RoR2/DLC1/CategoryChest2/CategoryChest2Healing Variant.prefab", Play.Item("HealOnCrit")),
                ("RoR2/Base/EquipmentBarrel/EquipmentBarrel.prefab", Play.Equipment("Fruit")));

            // Five purchases give five queued rewards and no world drop; one log line names
            // Chest1(Clone) as capture source, while all five report the purchase hook as owner
            // source.
            Assert.Equal(5, queued.Count);
            Assert.Empty(Play.Drops);
            Assert.Equal(1, Play.Logged("[ThreeChoice RewardCapture] source=Chest1(Clone)/"));
            Assert.Equal(5, Play.Logged("ownerSource=purchase-hook rewardIndex="));

            PickupDef[] general = queued[0].Candidates.Select(Def).ToArray();
            Assert.Equal(3, general.Length);
            Assert.Equal("ItemIndex.Syringe", general[0].internalName);
            Assert.Equal(3, general.Distinct().Count());
            Assert.All(general, def => Assert.Equal(ItemTier.Tier1, def.itemTier));
            PickupDef[] tier2 = queued[1].Candidates.Select(Def).ToArray();
            Assert.Equal("ItemIndex.Feather", tier2[0].internalName);
            Assert.All(tier2, def => Assert.Equal(ItemTier.Tier2, def.itemTier));
            // The healing category chest offers exactly Medkit then FlatHealth, and the second
            // healing category chest only its rolled HealOnCrit, so a reward can carry fewer than
            // three candidates.
            Assert.Equal(new[] { "ItemIndex.Medkit", "ItemIndex.FlatHealth" }, queued[2].Candidates.Select(c => Def(c).internalName));
            Assert.Equal(new[] { "ItemIndex.HealOnCrit" }, queued[3].Candidates.Select(c => Def(c).internalName));
            PickupDef[] equipment = queued[4].Candidates.Select(Def).ToArray();
            Assert.Equal("EquipmentIndex.Fruit", equipment[0].internalName);
            // The rolled Fruit comes first; the other two equipment candidates have no fixed
            // order, so they are sorted before comparing.
            Assert.Equal(new[] { "EquipmentIndex.Jetpack", "EquipmentIndex.Scanner" }, equipment.Skip(1).Select(def => def.internalName).OrderBy(name => name));
        }

        [Fact]
        public void A_chest_that_drops_twice_is_one_batch()
        {
            Play.Start();
            CharacterMaster buyer = Play.Player();
            GameObject chest = HostGame.SpawnChest(Play.Chest1, Vector3.zero);
            chest.GetComponent<ChestBehavior>().dropCount = 2;
            chest.GetComponent<PurchaseInteraction>().OnInteractionBegin(Play.Hand(buyer));

            Assert.Empty(Play.Drops);
            // The one interaction with dropCount 2 yields two captured rewards, ordinals 1 and 2,
            // and the marker's lastInteractor is cleared by the time it returns.
            Assert.Equal(1, Play.Logged("rewardOrdinal=1 enqueueOrder="));
            Assert.Equal(1, Play.Logged("rewardOrdinal=2 enqueueOrder="));
            Assert.Null(chest.GetComponent<ThreeChoiceChestMarker>().lastInteractor);
        }

        [Fact]
        public void Unmarked_chests_buyers_who_cannot_pay_and_disconnected_owners_keep_the_normal_drop()
        {
            Play.Start();
            CharacterMaster rich = Play.Player("Rich");
            CharacterMaster poor = Play.Player("Poor", 10);

            // A chest built directly, not through HostGame.SpawnChest, has no
            // ThreeChoiceChestMarker, so its purchase drops normally.
            GameObject plain = new GameObject("PlainChest", typeof(PurchaseInteraction), typeof(ChestBehavior));
            NetworkServer.Spawn(plain);
            plain.GetComponent<PurchaseInteraction>().OnInteractionBegin(Play.Hand(rich));
            Assert.Single(Play.Drops);

            GameObject chest = HostGame.SpawnChest(Play.Chest1, Vector3.zero);
            chest.GetComponent<PurchaseInteraction>().OnInteractionBegin(Play.Hand(poor));
            // The poor buyer's money is still 10 and no drop was added, so the purchase did not go
            // through.
            Assert.Equal(10u, poor.money);
            Assert.Single(Play.Drops);
            // A later drop of that chest is not the poor player's.
            chest.GetComponent<ChestBehavior>().Open();
            Assert.Equal(1, Play.Logged("source=Chest1(Clone) skipped=missing-owner"));
            Assert.Equal(2, Play.Drops.Length);

            // With the buyer's user object destroyed, the purchase drops normally and no picker
            // exists even after ten frames.
            Object.Destroy(Play.UserOf(rich).gameObject);
            Play.Buy(rich);
            Assert.Equal(3, Play.Drops.Length);
            Frames.Step(10);
            Assert.Empty(Play.Pickers);
        }
    }
}
