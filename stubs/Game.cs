// Stand-in for the game's own classes that the plug-in's patches and calls name: plain objects that
// keep the state the plug-in reads, set where the game would set it. Each method that a patch
// targets stays a real call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#pragma warning disable CS0169, CS0414 // private fields that the plug-in reads through reflection

namespace Valheim.SettingsGui
{
    /// <summary>The accessibility tab; the host sets m_toggleBlockToggle, as Unity's scene data does.</summary>
    public class AccessibilitySettings : MonoBehaviour
    {
        private Toggle m_toggleBlockToggle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task OnOkAsync() => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBack() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTabOpen(Button okButton) { }
    }
}

public static class GuiUtils
{
    public static void SetNavigationDown(Selectable selectable, Selectable down)
    {
        var navigation = selectable.navigation;
        navigation.selectOnDown = down;
        selectable.navigation = navigation;
    }

    public static void SetNavigationUp(Selectable selectable, Selectable up)
    {
        var navigation = selectable.navigation;
        navigation.selectOnUp = up;
        selectable.navigation = navigation;
    }
}

public class UIInputHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerEnter(PointerEventData eventData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerExit(PointerEventData eventData) { }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x; this.y = y;
    }
}

/// <summary>One inventory slot.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    private readonly Dictionary<(int, int), ItemDrop.ItemData> _items = new Dictionary<(int, int), ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item, int x, int y) => _items[(x, y)] = item;

    public ItemDrop.ItemData GetItemAt(int x, int y) => _items.TryGetValue((x, y), out var item) ? item : null;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class InventoryGui : MonoBehaviour
{
    private ItemDrop.ItemData m_dragItem;
    /// <summary>Not negative while an item is being crafted.</summary>
    private float m_craftTimer = -1f;

    /// <summary>Picks up an item, or drops it with null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item) => m_dragItem = item;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed() => m_craftTimer = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting() => m_craftTimer = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { }
}

public class Minimap : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftUp() { }
}

/// <summary>The start screen; the host sets its panels before the object becomes active.</summary>
public class FejdStartup : MonoBehaviour
{
    public GameObject m_loading;
    public GameObject m_pleaseWait;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}
