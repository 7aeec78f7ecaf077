/*
 * Sets up the BepInEx plugin that swaps the game's cursor for native system cursors. Awake reads
 * the on/off choice from PlayerPrefs, uses Harmony to apply the cursor-event patches and the
 * Accessibility settings row, and then hands the starting state to SystemCursor. Update refreshes
 * the cursor every frame, and OnDestroy undoes both the cursor and the patches. Instance and Log
 * are static so the backends and patches can reach them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WiresNativeCursorSupport
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "wire.valheim.nativecursorsupport";
        public const string Name = "Wire's Native Cursor";
        public const string Version = "0.4.1";

        internal const string PrefKey = "WireNativeCursorSupport";

        internal static Plugin      Instance;
        internal static ManualLogSource Log;
        internal static bool RuntimeEnabled { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log      = Logger;
            // A missing key reads as 1, so the feature is on by default.
            RuntimeEnabled = PlayerPrefs.GetInt(PrefKey, 1) == 1;

            _harmony = new Harmony(Guid);

            // Hook each cursor change event.
            foreach (var nested in typeof(CursorEvents).GetNestedTypes(BindingFlags.NonPublic))
            {
                try
                {
                    _harmony.CreateClassProcessor(nested).Patch();
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Cursor change not hooked ({nested.Name}): {e.Message}");
                }
            }

            // Add the feature row to the Accessibility settings.
            try
            {
                // All four methods and the field are checked before any patch is applied, so a
                // game build without them skips the row before patching starts.
                var host = typeof(Valheim.SettingsGui.AccessibilitySettings);
                RequireMethod(host, "Initialize");
                RequireMethod(host, "OnOkAsync");
                RequireMethod(host, "OnBack");
                RequireMethod(host, "OnTabOpen");
                if (AccessTools.Field(host, "m_toggleBlockToggle") == null)
                    throw new MissingFieldException(host.FullName, "m_toggleBlockToggle");
                _harmony.CreateClassProcessor(typeof(AccessibilityInitializePatch)).Patch();
                _harmony.CreateClassProcessor(typeof(AccessibilityOkPatch)).Patch();
                _harmony.CreateClassProcessor(typeof(AccessibilityBackPatch)).Patch();
                _harmony.CreateClassProcessor(typeof(AccessibilityTabOpenPatch)).Patch();
            }
            catch (Exception e)
            {
                Logger.LogWarning($"No row in the Accessibility settings: {e.Message}");
            }
            SystemCursor.Apply(RuntimeEnabled);
        }

        private void Update()
        {
            // Runs every frame, so an animated theme cursor moves on to its next frame.
            SystemCursor.Refresh();
        }

        private void OnDestroy()
        {
            SystemCursor.Shutdown();
            // UnpatchSelf removes only the patches made under this instance's Guid.
            _harmony?.UnpatchSelf();
            _harmony = null;
            Instance = null;
        }

        /// <summary>Turns the native cursors on or off at runtime.</summary>
        internal static void SetRuntimeEnabled(bool enabled)
        {
            // A call with the current value does nothing, so SystemCursor.Apply runs only on a
            // real change.
            if (enabled == RuntimeEnabled) return;
            RuntimeEnabled = enabled;
            SystemCursor.Apply(enabled);
        }

        private static void RequireMethod(Type type, string name)
        {
            if (AccessTools.DeclaredMethod(type, name) == null)
                throw new MissingMethodException(type.FullName, name);
        }
    }
}
