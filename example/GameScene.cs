using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;

/// <summary>
/// The game's part of the example host: the few objects that the plug-in's patches look at, and the
/// pointer events that Unity's event system sends.
/// </summary>
public sealed class GameScene
{
    public readonly GameObject Root = new GameObject("Game");
    public readonly AccessibilitySettings Settings;
    public readonly Toggle BlockToggle;
    public readonly Button OkButton;
    public readonly InventoryGui Inventory;
    public readonly GameObject FilledSlot;
    public readonly GameObject EmptySlot;
    public readonly TMP_InputField TextField;
    public readonly Minimap Map;
    public readonly FejdStartup StartScreen;

    public GameScene()
    {
        // The accessibility tab: the block toggle with its label, then the OK button.
        GameObject tab = Add("Accessibility", Root);
        Settings = tab.AddComponent<AccessibilitySettings>();
        GameObject block = Add("BlockToggle", tab);
        BlockToggle = block.AddComponent<Toggle>();
        Add("Label", block).AddComponent<TMP_Text>().text = "Block toggle";
        OkButton = Add("Ok", tab).AddComponent<Button>();
        AccessTools.Field(typeof(AccessibilitySettings), "m_toggleBlockToggle").SetValue(Settings, BlockToggle);

        // The inventory: a grid whose slot (0, 0) holds an item and whose slot (1, 0) is empty.
        GameObject inventory = Add("Inventory", Root);
        Inventory = inventory.AddComponent<InventoryGui>();
        InventoryGrid grid = Add("Grid", inventory).AddComponent<InventoryGrid>();
        grid.GetInventory().AddItem(new ItemDrop.ItemData(), 0, 0);
        FilledSlot = Slot(grid, 0);
        EmptySlot = Slot(grid, 1);

        TextField = Add("TextField", Root).AddComponent<TMP_InputField>();
        Map = Add("Map", Root).AddComponent<Minimap>();

        // The start screen is filled in before it becomes active, as a loaded scene is.
        GameObject start = Add("StartScreen", Root);
        start.SetActive(false);
        StartScreen = start.AddComponent<FejdStartup>();
        StartScreen.m_loading = Add("Loading", start);
        StartScreen.m_loading.SetActive(false);
        StartScreen.m_pleaseWait = Add("PleaseWait", start);
        StartScreen.m_pleaseWait.SetActive(false);
        start.SetActive(true);
    }

    /// <summary>Sends pointer enter to each handler on the object.</summary>
    public static void Enter(GameObject go)
    {
        foreach (IPointerEnterHandler handler in go.GetComponents<IPointerEnterHandler>())
            handler.OnPointerEnter(new PointerEventData());
    }

    /// <summary>Sends pointer exit to each handler on the object.</summary>
    public static void Exit(GameObject go)
    {
        foreach (IPointerExitHandler handler in go.GetComponents<IPointerExitHandler>())
            handler.OnPointerExit(new PointerEventData());
    }

    /// <summary>What the cursor shows: the texture's name, size and hotspot, or the game's own cursor.</summary>
    public static string Shown()
    {
        Texture2D texture = Cursor.texture;
        return texture == null ? "the game's own cursor"
            : $"{texture.name} {texture.width}x{texture.height}, hotspot ({Cursor.hotspot.x}, {Cursor.hotspot.y})";
    }

    private static GameObject Slot(InventoryGrid grid, int x)
    {
        GameObject slot = Add("Slot" + x, grid.gameObject);
        slot.AddComponent<InventoryElement>().Position = new Vector2i(x, 0);
        slot.AddComponent<UIInputHandler>();
        return slot;
    }

    private static GameObject Add(string name, GameObject parent)
    {
        var go = new GameObject(name);
        go.transform.parent = parent.transform;
        return go;
    }
}
