/*
 * Checks that loading the plugin tags each chest prefab with a category marker and turns a bought
 * chest's reward into a picker that owns its choice and shows nothing itself, and that unloading
 * brings back an ordinary single drop. The second test removes the Chest2 prefab and the
 * CommandCube prefab from Addressables before loading. It then expects each missing asset to be
 * logged, no load message, the remaining chests still marked, and a purchase to give a plain drop
 * instead of a picker.
 */
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace ThreeChoiceChests.Tests
{
    // Job 1: load and unload.
    public class LoadTests
    {
        /// <summary>
        /// WaitForCompletion blocks until the Addressables load finishes, so the prefab can be read
        /// right away.
        /// </summary>
        private static GameObject Prefab(string address) => Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();

        [Fact]
        public void Loading_marks_the_chests_and_hides_the_picker_and_unloading_gives_back_the_normal_drop()
        {
            Play.Start();
            Assert.Equal(1, Play.Logged("[Info   :ThreeChoiceChests] ThreeChoiceChests 1.3.2 loaded."));
            string[] damage = { "CategoryChestDamage", "CategoryChest2Damage Variant" };
            string[] healing = { "CategoryChestHealing", "CategoryChest2Healing Variant" };
            string[] utility = { "CategoryChestUtility", "CategoryChest2Utility Variant" };
            foreach (string address in GameContent.ChestAddresses)
            {
                GameObject chest = Prefab(address);
                // A chest named "CategoryChestHealing" expects Healing, and any name found in none
                // of the three arrays, such as a plain chest, expects General. Each array holds
                // both the tier-1 name and the tier-2 variant name.
                ThreeChoiceChestCategory expected = damage.Contains(chest.name) ? ThreeChoiceChestCategory.Damage
                    : healing.Contains(chest.name) ? ThreeChoiceChestCategory.Healing
                    : utility.Contains(chest.name) ? ThreeChoiceChestCategory.Utility : ThreeChoiceChestCategory.General;
                Assert.Equal(expected, chest.GetComponent<ThreeChoiceChestMarker>().category);
            }

            CharacterMaster player = Play.Player();
            Play.Buy(player);
            PickupPickerController picker = Assert.Single(Play.Pickers);
            Assert.NotNull(picker.GetComponent<OwnedChoiceMarker>());
            // The true argument includes inactive children, so every renderer, light, particle
            // emitter and audio source under the picker must be off, even ones not yet shown.
            Assert.All(picker.GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.enabled));
            Assert.All(picker.GetComponentsInChildren<Light>(true), light => Assert.False(light.enabled));
            Assert.All(picker.GetComponentsInChildren<ParticleSystem>(true), particles => Assert.False(particles.emission.enabled));
            Assert.All(picker.GetComponentsInChildren<AudioSource>(true), audio => Assert.False(audio.enabled || audio.playOnAwake));
            // The shared CommandCube prefab keeps its single renderer enabled, so only the spawned
            // picker is hidden.
            Assert.True(Prefab(GameContent.CommandCubeAddress).GetComponentsInChildren<Renderer>(true).Single().enabled);

            // Unloading must remove the live picker at once. The later purchase is stepped 10
            // frames so a delayed picker would have time to appear before the test asserts none
            // did and exactly one drop exists.
            Chainloader.UnloadPlugins();
            Assert.Empty(Play.Pickers);
            Play.Buy(player);
            Frames.Step(10);
            Assert.Empty(Play.Pickers);
            Assert.Single(Play.Drops);
        }

        [Fact]
        public void A_missing_chest_is_skipped_and_without_the_command_cube_marked_chests_drop_normally()
        {
            HostGame.Reset();
            Addressables.Unregister("RoR2/Base/Chest2/Chest2.prefab");
            Addressables.Unregister(GameContent.CommandCubeAddress);
            Chainloader.LoadPlugins(typeof(ThreeChoiceChestsPlugin).Assembly);
            HostGame.StartRun();

            // Each missing asset is logged exactly once, and "loaded." must match zero lines, so
            // the load message is not written.
            Assert.Equal(1, Play.Logged("Could not load chest prefab: RoR2/Base/Chest2/Chest2.prefab"));
            Assert.Equal(1, Play.Logged("Could not load CommandCube prefab."));
            Assert.Equal(0, Play.Logged("loaded."));
            // Chest1 is still marked although Chest2 failed, so one missing chest does not stop
            // the others from being marked.
            Assert.NotNull(Prefab(Play.Chest1).GetComponent<ThreeChoiceChestMarker>());
            Play.Buy(Play.Player());
            Frames.Step(10);
            Assert.Empty(Play.Pickers);
            Assert.Single(Play.Drops);
        }
    }
}
