/*
 * Adds a "Native System Cursor" toggle to the game's accessibility settings tab and tracks game
 * and UI state to choose which native cursor kind to show. The Harmony patches route the settings
 * tab's Initialize, OnOkAsync, OnBack and OnTabOpen calls into AccessibilityIntegration, which
 * clones an existing toggle and keeps the value the tab opened with so that Back can restore it.
 * Initialize must run first, because Save and ConfigureNavigation do nothing while no toggle
 * exists. CursorEvents gathers flags from inventory, crafting, minimap, loading and pointer-hover
 * patches, and Kind resolves them in a fixed priority. Each change then calls
 * SystemCursor.Refresh.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WiresNativeCursorSupport
{
    internal static class AccessibilityIntegration
    {
        /// <summary>
        /// Resolved once through reflection; if the field cannot be found, Initialize and
        /// ConfigureNavigation return without doing anything.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ToggleBlockField =
            AccessTools.Field(typeof(Valheim.SettingsGui.AccessibilitySettings), "m_toggleBlockToggle");
        private static Valheim.SettingsGui.AccessibilitySettings _owner;
        private static Toggle _toggle;
        /// <summary>
        /// Holds the value from when the tab was initialized or last saved; Cancel reverts to it.
        /// </summary>
        private static bool _openedValue;

        internal static void Initialize(Valheim.SettingsGui.AccessibilitySettings settings)
        {
            if (settings == null || ToggleBlockField == null)
                return;

            Toggle source = ToggleBlockField.GetValue(settings) as Toggle;

            if (source == null || source.transform.parent == null)
                return;

            // Reuses the cached toggle only for the same settings instance while the toggle still
            // exists (Unity null covers a destroyed one); otherwise it looks up or clones a toggle
            // again.
            if (_owner != settings || _toggle == null)
            {
                _owner = settings;
                _toggle = FindOrCreateToggle(source);
            }

            if (_toggle == null)
                return;

            _openedValue = Plugin.RuntimeEnabled;
            // Setting the value without notify keeps this from calling the listener; replacing the
            // event drops any listeners carried over from the source toggle or added by an earlier
            // Initialize, so only the one below runs.
            _toggle.SetIsOnWithoutNotify(_openedValue);
            _toggle.onValueChanged = new Toggle.ToggleEvent();

            _toggle.onValueChanged.AddListener(delegate(bool value)
            {
                // Applies the value immediately while the tab is open; Save persists it and Cancel
                // reverts it.
                Plugin.SetRuntimeEnabled(value);
            });

            SetLabel(_toggle);
        }

        private static Toggle FindOrCreateToggle(Toggle source)
        {
            Transform parent = source.transform.parent;
            // Looks the clone up by name first, so running Initialize again does not add a second
            // toggle under the same parent.
            Transform clone = parent.Find("WireNativeCursor");

            if (clone != null)
                return clone.GetComponent<Toggle>();

            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            go.name = "WireNativeCursor";
            // Places the clone directly after the source toggle in the layout.
            go.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);

            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null)
                SetLabel(toggle);

            return toggle;
        }

        private static void SetLabel(Toggle toggle)
        {
            if (toggle == null)
                return;

            TMPro.TMP_Text label = null;
            // Prefers a child named "Label" and falls back to any TMP_Text, including inactive
            // ones.
            Transform labelTransform = toggle.transform.Find("Label");
            if (labelTransform != null)
                label = labelTransform.GetComponent<TMPro.TMP_Text>();

            if (label == null)
                label = toggle.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
                label.text = "Native System Cursor";
        }

        internal static void Save()
        {
            if (_toggle == null)
                return;

            // Runs as a prefix of OnOkAsync, so the value is stored before the game's own OK
            // handling runs.
            bool value = _toggle.isOn;
            // Stored as 1 or 0 under Plugin.PrefKey.
            PlayerPrefs.SetInt(Plugin.PrefKey, value ? 1 : 0);
            PlayerPrefs.Save();
            _openedValue = value;
            Plugin.SetRuntimeEnabled(value);
        }

        internal static void Cancel()
        {
            // Restores the toggle's display without firing its listener, then applies the old
            // value directly.
            if (_toggle != null)
                _toggle.SetIsOnWithoutNotify(_openedValue);

            Plugin.SetRuntimeEnabled(_openedValue);
        }

        internal static void ConfigureNavigation(Valheim.SettingsGui.AccessibilitySettings settings, Button okButton)
        {
            if (settings == null || okButton == null || _toggle == null || ToggleBlockField == null)
                return;

            Toggle source = ToggleBlockField.GetValue(settings) as Toggle;

            if (source == null)
                return;

            // Chains controller navigation: the source toggle goes down to the new toggle, which
            // goes down to OK, with matching up links.
            GuiUtils.SetNavigationDown(source, _toggle);
            GuiUtils.SetNavigationUp(_toggle, source);
            GuiUtils.SetNavigationDown(_toggle, okButton);
            GuiUtils.SetNavigationUp(okButton, _toggle);
        }
    }

    [HarmonyPatch(typeof(Valheim.SettingsGui.AccessibilitySettings), "Initialize")]
    internal static class AccessibilityInitializePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Valheim.SettingsGui.AccessibilitySettings __instance)
        {
            AccessibilityIntegration.Initialize(__instance);
        }
    }

    [HarmonyPatch(typeof(Valheim.SettingsGui.AccessibilitySettings), "OnOkAsync")]
    internal static class AccessibilityOkPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            AccessibilityIntegration.Save();
        }
    }

    [HarmonyPatch(typeof(Valheim.SettingsGui.AccessibilitySettings), "OnBack")]
    internal static class AccessibilityBackPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            AccessibilityIntegration.Cancel();
        }
    }

    [HarmonyPatch(typeof(Valheim.SettingsGui.AccessibilitySettings), "OnTabOpen")]
    internal static class AccessibilityTabOpenPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Valheim.SettingsGui.AccessibilitySettings __instance, Button okButton)
        {
            AccessibilityIntegration.ConfigureNavigation(__instance, okButton);
        }
    }

    internal static class CursorEvents
    {
        internal static int Waiting;
        internal static bool Crafting;
        internal static bool Dragging;
        internal static bool MapDrag;

        private static UnityEngine.Object s_hover;
        private static NativeCursorKind s_hoverKind;

        /// <summary>
        /// Priority order: wait, working, move, then hover. Example: Waiting is 1 while a text box
        /// is hovered, so Kind returns Wait; with no flags set and no hover, it returns Arrow.
        /// </summary>
        internal static NativeCursorKind Kind
        {
            get
            {
                if (Waiting > 0)
                    return NativeCursorKind.Wait;
                if (Crafting)
                    return NativeCursorKind.Working;
                if (Dragging || MapDrag)
                    return NativeCursorKind.Move;
                if (s_hover == null)
                    return NativeCursorKind.Arrow;
                return s_hoverKind;
            }
        }

        /// <summary>
        /// Replaces any earlier hover, so the most recent enter wins.
        /// </summary>
        internal static void Hover(UnityEngine.Object over, NativeCursorKind kind)
        {
            s_hover = over;
            s_hoverKind = kind;
            SystemCursor.Refresh();
        }

        /// <summary>
        /// Clears only when the leaving object is the current hover, so a late exit from an older
        /// element does not wipe a newer hover.
        /// </summary>
        internal static void Leave(UnityEngine.Object over)
        {
            if (s_hover != over)
                return;
            s_hover = null;
            SystemCursor.Refresh();
        }

        /// <summary>
        /// Leaves s_hoverKind as is, since a null s_hover already makes Kind return Arrow; it does
        /// not call Refresh.
        /// </summary>
        internal static void Reset()
        {
            Waiting = 0;
            Crafting = false;
            Dragging = false;
            MapDrag = false;
            s_hover = null;
        }

        /// <summary>
        /// Returns Hand only when the handler sits under an InventoryElement whose grid's inventory
        /// holds an item at that element's Position; every other case gives Arrow.
        /// </summary>
        private static NativeCursorKind ForHandler(UIInputHandler h)
        {
            InventoryElement e = h.GetComponentInParent<InventoryElement>();
            if (e == null)
                return NativeCursorKind.Arrow;
            InventoryGrid g = e.GetComponentInParent<InventoryGrid>();
            Inventory inv = g != null ? g.GetInventory() : null;
            return inv != null && inv.GetItemAt(e.Position.x, e.Position.y) != null
                ? NativeCursorKind.Hand : NativeCursorKind.Arrow;
        }

        private static bool IsTextBox(Selectable s)
        {
            // Only interactable text inputs count; the enter patch ignores other selectables and
            // leaves the current hover in place.
            return (s is TMPro.TMP_InputField || s is InputField) && s.IsInteractable();
        }

        /// <summary>
        /// Give access to InventoryGui's private drag item and craft timer fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

        [HarmonyPatch(typeof(UIInputHandler), "OnPointerEnter")]
        private static class HandlerEnter
        {
            private static void Postfix(UIInputHandler __instance)
            {
                CursorEvents.Hover(__instance, CursorEvents.ForHandler(__instance));
            }
        }

        [HarmonyPatch(typeof(UIInputHandler), "OnPointerExit")]
        private static class HandlerExit
        {
            private static void Postfix(UIInputHandler __instance)
            {
                CursorEvents.Leave(__instance);
            }
        }

        [HarmonyPatch(typeof(Selectable), "OnPointerEnter")]
        private static class SelectableEnter
        {
            private static void Postfix(Selectable __instance)
            {
                if (CursorEvents.IsTextBox(__instance))
                    CursorEvents.Hover(__instance, NativeCursorKind.Text);
            }
        }

        [HarmonyPatch(typeof(Selectable), "OnPointerExit")]
        private static class SelectableExit
        {
            private static void Postfix(Selectable __instance)
            {
                CursorEvents.Leave(__instance);
            }
        }

        [HarmonyPatch(typeof(Selectable), "OnDisable")]
        private static class SelectableGone
        {
            private static void Postfix(Selectable __instance)
            {
                CursorEvents.Leave(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        private static class Drag
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Dragging stays true as long as a drag item is set after SetupDragItem. The
                // hovered slot's kind is recomputed because the slot contents may have changed.
                CursorEvents.Dragging = CursorEvents.DragItem(__instance) != null;
                UIInputHandler h = CursorEvents.s_hover as UIInputHandler;
                if (h != null)
                    CursorEvents.s_hoverKind = CursorEvents.ForHandler(h);
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class CraftStart
        {
            private static void Postfix(InventoryGui __instance)
            {
                // The cursor counts as crafting only if the craft timer is zero or more after the
                // press.
                CursorEvents.Crafting = CursorEvents.CraftTimer(__instance) >= 0f;
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftDone
        {
            private static void Postfix()
            {
                CursorEvents.Crafting = false;
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
        private static class CraftCancel
        {
            private static void Postfix()
            {
                CursorEvents.Crafting = false;
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class InventoryClosed
        {
            private static void Postfix()
            {
                CursorEvents.Crafting = false;
                // Clears a hover only when it belongs to an inventory handler, so no slot hover
                // outlives the closed inventory; hovers on other objects are kept.
                if (CursorEvents.s_hover is UIInputHandler)
                    CursorEvents.s_hover = null;
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
        private static class MapDown
        {
            private static void Postfix()
            {
                CursorEvents.MapDrag = true;
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
        private static class MapUp
        {
            private static void Postfix()
            {
                CursorEvents.MapDrag = false;
                SystemCursor.Refresh();
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class Loading
        {
            private static void Postfix(FejdStartup __instance)
            {
                // Tags the loading and please-wait objects so that their active time raises the
                // wait count.
                Mark(__instance.m_loading);
                Mark(__instance.m_pleaseWait);
            }

            private static void Mark(GameObject go)
            {
                // Skips objects already marked, so a repeated Awake does not double-count.
                if (go != null && go.GetComponent<WaitMarker>() == null)
                    go.AddComponent<WaitMarker>();
            }
        }
    }

    /// <summary>
    /// Each enabled marker adds one to Waiting. Example: two active markers give Waiting 2, and
    /// Kind stays Wait until both are disabled. The decrement never goes below zero.
    /// </summary>
    internal sealed class WaitMarker : MonoBehaviour
    {
        private void OnEnable()
        {
            CursorEvents.Waiting++;
            SystemCursor.Refresh();
        }

        private void OnDisable()
        {
            if (CursorEvents.Waiting > 0)
                CursorEvents.Waiting--;
            SystemCursor.Refresh();
        }
    }

    /// <summary>
    /// Shows Hand while the pointer is over this object. Disabling the object also leaves, so a
    /// hidden object does not stay as the hover.
    /// </summary>
    internal sealed class PointerHand : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public void OnPointerEnter(PointerEventData e)
        {
            CursorEvents.Hover(this, NativeCursorKind.Hand);
        }

        public void OnPointerExit(PointerEventData e)
        {
            CursorEvents.Leave(this);
        }

        private void OnDisable()
        {
            CursorEvents.Leave(this);
        }
    }
}
