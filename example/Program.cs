// The example host: does the mod loader's part (it adds the plug-in) and the game's (its objects and
// calls), and prints after each step what the cursor shows.
using System;
using UnityEngine;
using UnityEngine.UI;
using WiresNativeCursorSupport;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
Step("The loader added the plug-in");
var game = new GameScene();

GameScene.Enter(game.FilledSlot);
Step("Hover over a slot with an item");
GameScene.Exit(game.FilledSlot);
GameScene.Enter(game.EmptySlot);
Step("Hover over an empty slot");
GameScene.Exit(game.EmptySlot);
GameScene.Enter(game.TextField.gameObject);
Step("Hover over a text field");
GameScene.Exit(game.TextField.gameObject);

game.Inventory.SetupDragItem(new ItemDrop.ItemData());
Step("Drag an item");
game.Inventory.SetupDragItem(null);
game.Inventory.OnCraftPressed();
Step("Craft");
game.Inventory.DoCrafting();
Step("Crafted");
game.Map.OnMapLeftDown();
Step("Drag the map");
game.Map.OnMapLeftUp();

game.StartScreen.m_loading.SetActive(true);
Step("Loading");
game.StartScreen.m_loading.SetActive(false);
Step("Loaded");

game.Settings.Initialize();
game.Settings.OnTabOpen(game.OkButton);
Toggle row = game.BlockToggle.transform.parent.Find("WireNativeCursor").GetComponent<Toggle>();
row.isOn = false;
Step("Settings: Native System Cursor off");
game.Settings.OnBack();
Step("Settings: Back");
// Back has put the toggle on again, so this is a real change and raises onValueChanged once more.
row.isOn = false;
game.Settings.OnOkAsync().Wait();
Step("Settings: off, OK");
row.isOn = true;
game.Settings.OnOkAsync().Wait();
Step("Settings: on, OK");

UnityEngine.Object.Destroy(loader);
Step("The plug-in was destroyed");

static void Step(string what)
{
    // The frame comes first so that changes made in Update are shown in the printed line.
    MonoBehaviour.StepFrame();
    Console.WriteLine($"== {what}: {GameScene.Shown()}");
}
