using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace WiresNativeCursorSupport
{
    /// <summary>
    /// The cursor shapes that the game's state can call for.
    /// </summary>
    internal enum NativeCursorKind
    {
        Arrow,
        Hand,
        Text,
        Move,
        ResizeHorizontal,
        ResizeVertical,
        Crosshair,
        Working,
        Wait,
    }

    /// <summary>
    /// Shows the shape of CursorEvents.Kind from this platform's native source: NSCursor on macOS,
    /// the desktop's Xcursor theme everywhere else.
    /// </summary>
    internal static class SystemCursor
    {
        private static readonly bool IsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        private struct MacImage
        {
            internal Texture2D Texture;
            internal Vector2 Hotspot;
        }

        /// <summary>
        /// Each macOS image is read on first use and kept until Shutdown, also when it can't be read.
        /// </summary>
        private static readonly Dictionary<NativeCursorKind, MacImage> MacImages =
            new Dictionary<NativeCursorKind, MacImage>();

        private static bool _active;
        /// <summary>
        /// The kind shown on macOS. Null makes the next Refresh set the cursor.
        /// </summary>
        private static NativeCursorKind? _macShown;

        internal static void Apply(bool enabled)
        {
            // Where the native source can't start, the game keeps its own cursor.
            _active = enabled && Start();
            if (_active)
            {
                LinuxNativeCursorBackend.MarkDirty();
                _macShown = null;
                Refresh();
            }
            else
            {
                RestoreGameCursor();
            }
        }

        internal static void Refresh()
        {
            if (!_active) return;

            NativeCursorKind kind = CursorEvents.Kind;
            if (!IsMac)
            {
                LinuxNativeCursorBackend.Apply(kind, false);
                return;
            }
            if (kind == _macShown) return;
            MacImage image = GetMacImage(kind);
            Cursor.SetCursor(image.Texture, image.Hotspot, CursorMode.Auto);
            _macShown = kind;
        }

        /// <summary>
        /// Gives the game its cursor back, frees the images and clears the tracked state, so a
        /// reloaded plug-in starts clean.
        /// </summary>
        internal static void Shutdown()
        {
            RestoreGameCursor();
            _active = false;
            LinuxNativeCursorBackend.Shutdown();
            foreach (var image in MacImages.Values)
                if (image.Texture != null) Object.Destroy(image.Texture);
            MacImages.Clear();
            CursorEvents.Reset();
        }

        private static bool Start()
        {
            if (IsMac)
                return GetMacImage(NativeCursorKind.Arrow).Texture != null;
            // The theme's images are read once and kept until Shutdown.
            return LinuxNativeCursorBackend.Initialized || LinuxNativeCursorBackend.Initialize();
        }

        private static void RestoreGameCursor()
        {
            if (IsMac)
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            else
                LinuxNativeCursorBackend.RestoreDefault();
        }

        private static MacImage GetMacImage(NativeCursorKind kind)
        {
            MacImage image;
            if (!MacImages.TryGetValue(kind, out image))
            {
                image.Texture = MacCursors.Read(kind, out image.Hotspot);
                MacImages[kind] = image;
            }
            // A kind that can't be read shows Arrow's image.
            return image.Texture == null && kind != NativeCursorKind.Arrow
                ? GetMacImage(NativeCursorKind.Arrow) : image;
        }
    }
}
