// Stand-in for the game's pickups and catalogs (RoR2): pickup, item, equipment and buff
// definitions, the catalogs that hold them, the colour catalog and the language tables.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        /// <summary>
        /// Lunar, boss and void tiers are missing, so NoTier has a lower value here than in the
        /// game.
        /// </summary>
        NoTier
    }

    public enum ItemTag
    {
        Any,
        Damage,
        Healing,
        Utility
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public bool isValid => PickupCatalog.GetPickupDef(this) != null;

        public override string ToString()
        {
            return PickupCatalog.GetPickupDef(this)?.internalName ?? "PickupIndex.none";
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }

        public bool isValid => pickupIndex.isValid;
    }

    public class PickupDef
    {
        public string internalName;
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public string nameToken;
        public Color baseColor;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex;
        public ItemTier tier;
        public string nameToken, pickupToken;
        public ItemTag[] tags = new ItemTag[0];

        public ColorCatalog.ColorIndex colorIndex => ColorCatalog.ColorIndex.Tier1Item + (int)tier;
        public ColorCatalog.ColorIndex darkColorIndex => ColorCatalog.ColorIndex.Tier1ItemDark + (int)tier;

        public bool ContainsTag(ItemTag tag)
        {
            return tag == ItemTag.Any || System.Array.IndexOf(tags, tag) >= 0;
        }
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex;
        public string nameToken, pickupToken;
        public ColorCatalog.ColorIndex colorIndex = ColorCatalog.ColorIndex.Equipment;
    }

    public class BuffDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = new BuffDef { name = "bdHiddenInvincibility" };
        }
    }

    public static class DLC3Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Untargetable = new BuffDef { name = "bdUntargetable" };
        }
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = new ItemDef[0];

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            return itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
        }

        public static ItemIndex FindItemIndex(string itemName)
        {
            ItemDef def = System.Array.Find(itemDefs, item => item.name == itemName);
            return def != null ? def.itemIndex : ItemIndex.None;
        }
    }

    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] equipmentDefs = new EquipmentDef[0];

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
        {
            return equipmentIndex >= 0 && (int)equipmentIndex < equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;
        }

        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            EquipmentDef def = System.Array.Find(equipmentDefs, equipment => equipment.name == equipmentName);
            return def != null ? def.equipmentIndex : EquipmentIndex.None;
        }
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        // One pickup for each item, then one for each equipment.
        internal static void Build()
        {
            pickupDefs.Clear();
            foreach (ItemDef item in ItemCatalog.itemDefs)
                Add(new PickupDef { internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex, itemTier = item.tier, nameToken = item.nameToken, baseColor = ColorCatalog.GetColor(item.colorIndex) });
            foreach (EquipmentDef equipment in EquipmentCatalog.equipmentDefs)
                Add(new PickupDef { internalName = "EquipmentIndex." + equipment.name, equipmentIndex = equipment.equipmentIndex, nameToken = equipment.nameToken, baseColor = ColorCatalog.GetColor(equipment.colorIndex) });
        }

        private static void Add(PickupDef def)
        {
            def.pickupIndex = new PickupIndex(pickupDefs.Count);
            pickupDefs.Add(def);
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            return pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Count ? pickupDefs[pickupIndex.value] : null;
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            PickupDef def = pickupDefs.Find(pickup => pickup.itemIndex == itemIndex && itemIndex != ItemIndex.None);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            PickupDef def = pickupDefs.Find(pickup => pickup.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }
    }

    public static class ColorCatalog
    {
        /// <summary>
        /// Only these eight colours exist here. The game's colour catalog has many more, and their
        /// values differ.
        /// </summary>
        public enum ColorIndex
        {
            None,
            Tier1Item,
            Tier2Item,
            Tier3Item,
            Equipment,
            Tier1ItemDark,
            Tier2ItemDark,
            Tier3ItemDark
        }

        private static readonly Color32[] colors =
        {
            new Color32(0, 0, 0, 0),
            new Color32(255, 255, 255, 255),
            new Color32(119, 255, 23, 255),
            new Color32(231, 84, 58, 255),
            new Color32(255, 128, 0, 255),
            new Color32(193, 193, 193, 255),
            new Color32(88, 149, 44, 255),
            new Color32(175, 53, 42, 255)
        };

        public static Color32 GetColor(ColorIndex colorIndex)
        {
            return colors[(int)colorIndex];
        }
    }

    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public static string currentLanguageName { get; private set; } = "en";

        public static void SetCurrentLanguage(string languageName)
        {
            currentLanguageName = languageName;
        }

        // The current language's string, else the English one, else the token itself.
        public static string GetString(string token)
        {
            if (token == null) return "";
            foreach (string languageName in new[] { currentLanguageName, "en" })
                if (languages.TryGetValue(languageName, out Dictionary<string, string> strings) && strings.TryGetValue(token, out string text))
                    return text;
            return token;
        }

        internal static void SetStrings(string languageName, Dictionary<string, string> strings)
        {
            languages[languageName] = strings;
        }
    }
}
