/*
 * Performs the host's side of each test: starting a run with the plugin loaded through the
 * chainloader, adding players, spawning and buying chests, and waiting for the picker panel. The
 * lookups search the scene with FindObjectsOfType and count lines in BepInEx's logger, so each
 * result reflects the state at the moment of the call. Start resets the host before anything else,
 * and tests that need a different setup repeat its steps with their own changes in between.
 */
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using ThreeChoiceChests;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin's state and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThreeChoiceChests.Tests
{
    // The host's moves, as the example makes them.
    internal static class Play
    {
        /// <summary>
        /// Default chest address for Buy; tests also pass it to their own prefab lookup to check
        /// its marker.
        /// </summary>
        internal const string Chest1 = "RoR2/Base/Chest1/Chest1.prefab";

        // A fresh host, the plugin loaded through the loader, and a run going.
        internal static void Start()
        {
            // Reset comes first and StartRun last; tests that remove assets or load another plugin
            // first put those steps between these same calls.
            HostGame.Reset();
            Chainloader.LoadPlugins(typeof(ThreeChoiceChestsPlugin).Assembly);
            HostGame.StartRun();
        }

        /// <summary>
        /// Tests give each player a different x so that each buyer's chest spawns beside that
        /// buyer.
        /// </summary>
        internal static CharacterMaster Player(string name = "Player", uint money = 1000, float x = 0f, bool local = true)
        {
            return HostGame.AddPlayer(name, money, new Vector3(x, 0f, 0f), local);
        }

        internal static Interactor Hand(CharacterMaster master)
        {
            return master.GetBody().GetComponent<Interactor>();
        }

        internal static GameObject Buy(CharacterMaster buyer, string address = Chest1, PickupIndex? drop = null)
        {
            // The chest spawns 2 units along x from the buyer, for example at (22, 0, 0) for a
            // player at x = 20.
            GameObject chest = HostGame.SpawnChest(address, buyer.GetBody().transform.position + new Vector3(2f, 0f, 0f));
            // Overriding dropPickup fixes the reward, so tests can expect a named item such as
            // Syringe.
            if (drop.HasValue) chest.GetComponent<ChestBehavior>().dropPickup = drop.Value;
            // The purchase is begun directly through the buyer's Interactor rather than by aiming
            // at the chest.
            chest.GetComponent<PurchaseInteraction>().OnInteractionBegin(Hand(buyer));
            return chest;
        }

        internal static PickupPickerPanel WaitForPanel()
        {
            // Steps one frame at a time for up to 60 frames and returns the first panel found. If
            // none appears by then, the test fails with the exception below.
            for (int frame = 0; frame < 60; frame++)
            {
                Frames.Step();
                PickupPickerPanel panel = Object.FindObjectsOfType<PickupPickerPanel>().FirstOrDefault();
                // Unity's bool conversion skips null and destroyed panels.
                if (panel) return panel;
            }
            throw new Xunit.Sdk.XunitException("No picker panel was shown.");
        }

        internal static PickupPickerController[] Pickers => Object.FindObjectsOfType<PickupPickerController>();
        internal static GenericPickupController[] Drops => Object.FindObjectsOfType<GenericPickupController>();

        internal static CharacterMaster Holder(PickupPickerController picker)
        {
            // The participant master is the player who currently holds the choice; null means
            // nobody holds it.
            return picker.GetComponent<NetworkUIPromptController>().currentParticipantMaster;
        }

        internal static PickupIndex Item(string name)
        {
            return PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));
        }

        internal static PickupIndex Equipment(string name)
        {
            return PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex(name));
        }

        internal static PickupDef Def(PickupPickerController.Option option)
        {
            return PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
        }

        internal static int Logged(string text)
        {
            // Matching is by substring, so a short text such as "loaded." counts every line that
            // contains it.
            return BepInEx.Logging.Logger.Lines.Count(line => line.Contains(text));
        }

        internal static NetworkUser UserOf(CharacterMaster master)
        {
            // First throws if no network user belongs to this master.
            return NetworkUser.readOnlyInstancesList.First(user => user.master == master);
        }
    }
}
