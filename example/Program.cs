// The host's part: loads the plugin the way BepInEx does and plays one round on the stand-in
// game. A player buys a Chest1, picks the second option of the picker and gets it.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using ThreeChoiceChests;
using UnityEngine;
using Object = UnityEngine.Object;

HostGame.Reset();
Chainloader.LoadPlugins(typeof(ThreeChoiceChestsPlugin).Assembly);
HostGame.StartRun();
CharacterMaster player = HostGame.AddPlayer("Player", 100, Vector3.zero);
GameObject chest = HostGame.SpawnChest("RoR2/Base/Chest1/Chest1.prefab", new Vector3(3f, 0f, 0f));
chest.GetComponent<PurchaseInteraction>().OnInteractionBegin(player.GetBody().GetComponent<Interactor>());

PickupPickerPanel panel = null;
for (int frame = 0; frame < 60 && !panel; frame++)
{
    Frames.Step();
    panel = Object.FindObjectsOfType<PickupPickerPanel>().FirstOrDefault();
}
if (!panel)
{
    Console.WriteLine("No picker was shown.");
    return 1;
}

PickupPickerController.Option[] options = panel.pickerController.options;
for (int i = 0; i < options.Length; i++)
    Console.WriteLine("Option " + (i + 1) + ": " + Language.GetString(PickupCatalog.GetPickupDef(options[i].pickup.pickupIndex).nameToken));
MPButton second = panel.GetComponentsInChildren<MPButton>(false)[1];
Console.WriteLine("Clicking option 2.");
second.Press();
Frames.Step(5);

Console.WriteLine("Inventory of " + player.name + ":");
foreach (ItemIndex item in player.inventory.itemAcquisitionOrder)
    Console.WriteLine("  " + Language.GetString(ItemCatalog.GetItemDef(item).nameToken) + " x" + player.inventory.GetItemCount(item));
return 0;
