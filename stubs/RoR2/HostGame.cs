// Not a game type: the host's side of the stand-in. GameContent is the game's content (catalogs,
// language tables, the prefabs at their addresses); HostGame is what the game does when it starts,
// begins a run and lets a player join. The example and the tests drive the plugin through them.
using System.Collections.Generic;
using BepInEx.Bootstrap;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class GameContent
    {
        public const string CommandCubeAddress = "RoR2/Base/Command/CommandCube.prefab";

        // name, tier, tag, English name, English pickup text
        private static readonly (string, ItemTier, ItemTag, string, string)[] items =
        {
            ("Syringe", ItemTier.Tier1, ItemTag.Damage, "Soldier's Syringe", "Increase attack speed."),
            ("CritGlasses", ItemTier.Tier1, ItemTag.Damage, "Lens-Maker's Glasses", "Chance to critically strike."),
            ("NearbyDamageBonus", ItemTier.Tier1, ItemTag.Damage, "Focus Crystal", "Deal more damage to nearby enemies."),
            ("Medkit", ItemTier.Tier1, ItemTag.Healing, "Medkit", "Heal some time after taking damage."),
            ("FlatHealth", ItemTier.Tier1, ItemTag.Healing, "Bison Steak", "Gain maximum health."),
            ("Hoof", ItemTier.Tier1, ItemTag.Utility, "Paul's Goat Hoof", "Move faster."),
            ("SprintBonus", ItemTier.Tier1, ItemTag.Utility, "Energy Drink", "Sprint faster."),
            ("ScrapWhite", ItemTier.Tier1, ItemTag.Any, "Item Scrap, White", "Used by printers."),
            ("Missile", ItemTier.Tier2, ItemTag.Damage, "AtG Missile Mk. 1", "Chance to fire a missile."),
            ("ChainLightning", ItemTier.Tier2, ItemTag.Damage, "Ukulele", "Chance to fire chain lightning."),
            ("HealOnCrit", ItemTier.Tier2, ItemTag.Healing, "Harvester's Scythe", "Critical strikes heal you."),
            ("Feather", ItemTier.Tier2, ItemTag.Utility, "Hopoo Feather", "Gain an extra jump."),
            ("Behemoth", ItemTier.Tier3, ItemTag.Damage, "Brilliant Behemoth", "Your attacks explode."),
            ("Dagger", ItemTier.Tier3, ItemTag.Damage, "Ceremonial Dagger", "Kills release homing daggers."),
            ("NovaOnHeal", ItemTier.Tier3, ItemTag.Healing, "N'kuhana's Opinion", "Healing fires haunting skulls."),
            ("Talisman", ItemTier.Tier3, ItemTag.Utility, "Soulbound Catalyst", "Kills reduce equipment cooldown.")
        };

        private static readonly (string, string, string)[] equipment =
        {
            ("Fruit", "Foreign Fruit", "Heal on use."),
            ("Scanner", "Radar Scanner", "Reveal nearby interactables."),
            ("Jetpack", "Milky Chrysalis", "Gain temporary flight.")
        };

        // address, cost, tier, tag, equipment
        private static readonly (string, int, ItemTier, ItemTag, bool)[] chests =
        {
            ("RoR2/Base/Chest1/Chest1.prefab", 25, ItemTier.Tier1, ItemTag.Any, false),
            ("RoR2/Base/CategoryChest/CategoryChestDamage.prefab", 30, ItemTier.Tier1, ItemTag.Damage, false),
            ("RoR2/Base/CategoryChest/CategoryChestHealing.prefab", 30, ItemTier.Tier1, ItemTag.Healing, false),
            ("RoR2/Base/CategoryChest/CategoryChestUtility.prefab", 30, ItemTier.Tier1, ItemTag.Utility, false),
            ("RoR2/DLC1/CategoryChest2/CategoryChest2Damage Variant.prefab", 60, ItemTier.Tier2, ItemTag.Damage, false),
            ("RoR2/DLC1/CategoryChest2/CategoryChest2Healing Variant.prefab", 60, ItemTier.Tier2, ItemTag.Healing, false),
            ("RoR2/DLC1/CategoryChest2/CategoryChest2Utility Variant.prefab", 60, ItemTier.Tier2, ItemTag.Utility, false),
            ("RoR2/Base/Chest2/Chest2.prefab", 50, ItemTier.Tier2, ItemTag.Any, false),
            ("RoR2/Base/GoldChest/GoldChest.prefab", 400, ItemTier.Tier3, ItemTag.Any, false),
            ("RoR2/Base/Chest1StealthedVariant/Chest1StealthedVariant.prefab", 25, ItemTier.Tier1, ItemTag.Any, false),
            ("RoR2/Base/EquipmentBarrel/EquipmentBarrel.prefab", 25, ItemTier.Tier1, ItemTag.Any, true)
        };

        public static IEnumerable<string> ChestAddresses
        {
            get
            {
                foreach (var chest in chests) yield return chest.Item1;
            }
        }

        // Catalogs, languages and fresh prefabs at every address.
        public static void Load()
        {
            Dictionary<string, string> english = new Dictionary<string, string>();
            ItemCatalog.itemDefs = new ItemDef[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                (string name, ItemTier tier, ItemTag tag, string title, string pickup) = items[i];
                string token = "ITEM_" + name.ToUpperInvariant();
                ItemCatalog.itemDefs[i] = new ItemDef { name = name, itemIndex = (ItemIndex)i, tier = tier, tags = tag == ItemTag.Any ? new ItemTag[0] : new[] { tag }, nameToken = token + "_NAME", pickupToken = token + "_PICKUP" };
                english[token + "_NAME"] = title;
                english[token + "_PICKUP"] = pickup;
            }
            EquipmentCatalog.equipmentDefs = new EquipmentDef[equipment.Length];
            for (int i = 0; i < equipment.Length; i++)
            {
                (string name, string title, string pickup) = equipment[i];
                string token = "EQUIPMENT_" + name.ToUpperInvariant();
                EquipmentCatalog.equipmentDefs[i] = new EquipmentDef { name = name, equipmentIndex = (EquipmentIndex)i, nameToken = token + "_NAME", pickupToken = token + "_PICKUP" };
                english[token + "_NAME"] = title;
                english[token + "_PICKUP"] = pickup;
            }
            PickupCatalog.Build();
            Language.SetStrings("en", english);
            Language.SetStrings("zh-CN", new Dictionary<string, string>
            {
                { "ITEM_SYRINGE_NAME", "士兵的注射器" },
                { "ITEM_MEDKIT_NAME", "医疗包" },
                { "ITEM_SCRAPWHITE_NAME", "物品废料（白色）" }
            });

            foreach ((string address, int cost, ItemTier tier, ItemTag tag, bool dropsEquipment) in chests)
            {
                GameObject chest = new GameObject(address.Substring(address.LastIndexOf('/') + 1).Replace(".prefab", ""), true);
                // Each chest prefab holds only these two components, while the game's prefabs also
                // carry model, highlight and network parts. Cost, tier, tag and equipment flag
                // come from the table above.
                chest.AddComponent<PurchaseInteraction>().cost = cost;
                ChestBehavior behavior = chest.AddComponent<ChestBehavior>();
                behavior.dropTier = tier;
                behavior.requiredItemTag = tag;
                behavior.dropsEquipment = dropsEquipment;
                Addressables.Register(address, chest);
            }
            GameObject cube = new GameObject("CommandCube", true, typeof(PickupPickerController), typeof(PickupIndexNetworker), typeof(NetworkUIPromptController));
            new GameObject("Model", true, typeof(Renderer)).transform.SetParent(cube.transform, false);
            new GameObject("Glow", true, typeof(Light)).transform.SetParent(cube.transform, false);
            new GameObject("Sparks", true, typeof(ParticleSystem)).transform.SetParent(cube.transform, false);
            new GameObject("Hum", true, typeof(AudioSource)).transform.SetParent(cube.transform, false);
            Addressables.Register(CommandCubeAddress, cube);
        }
    }

    public static class HostGame
    {
        // A fresh start: no plugin and no scene object, the server up, the clock running, single
        // player off, English, and the game's content loaded anew.
        public static void Reset()
        {
            Chainloader.UnloadPlugins();
            foreach (GameObject gameObject in GameObject.scene.ToArray()) Object.Destroy(gameObject);
            LocalUserManager.localUsersList.Clear();
            TooltipController.open.Clear();
            NetworkServer.active = true;
            Time.timeScale = 1f;
            RoR2Application.isInSinglePlayer = false;
            PauseManager.isPaused = false;
            Language.SetCurrentLanguage("en");
            GameContent.Load();
            BepInEx.Logging.Logger.ClearLines();
        }

        // The run object is spawned; its start is announced on the next frame.
        public static Run StartRun()
        {
            Run run = new GameObject("Run").AddComponent<Run>();
            NetworkServer.Spawn(run.gameObject);
            Frames.Step();
            return run;
        }

        public static GameObject SpawnChest(string address, Vector3 position)
        {
            // The game places chests through its director and spawn cards. This host instantiates
            // the registered prefab directly at the position and spawns it on the server.
            GameObject chest = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion(), position, Quaternion.identity);
            NetworkServer.Spawn(chest);
            return chest;
        }

        // A player joins: a user with its master and a body at the position. A local player also
        // gets its local user: camera, HUD with the scoreboard hidden, and an event system.
        public static CharacterMaster AddPlayer(string name, uint money, Vector3 position, bool local = true)
        {
            CharacterMaster master = new GameObject(name + "Master", typeof(CharacterMaster), typeof(Inventory)).GetComponent<CharacterMaster>();
            master.money = money;
            NetworkServer.Spawn(master.gameObject);
            NetworkUser user = new GameObject(name + "User").AddComponent<NetworkUser>();
            user.master = master;
            user.serverIsClientLoaded = true;
            NetworkServer.Spawn(user.gameObject);
            if (local)
            {
                HUD hud = new GameObject(name + "HUD").AddComponent<HUD>();
                hud.scoreboardPanel = new GameObject("ScoreboardPanel");
                hud.scoreboardPanel.transform.SetParent(hud.transform, false);
                hud.scoreboardPanel.SetActive(false);
                CameraRigController rig = new GameObject(name + "CameraRig").AddComponent<CameraRigController>();
                rig.hud = hud;
                MPEventSystem eventSystem = new GameObject(name + "EventSystem").AddComponent<MPEventSystem>();
                LocalUserManager.localUsersList.Add(new LocalUser { currentNetworkUser = user, cameraRigController = rig, eventSystem = eventSystem });
            }
            master.Respawn(position, Quaternion.identity);
            return master;
        }
    }
}
