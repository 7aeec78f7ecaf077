/*
 * Loads the desktop's Xcursor theme images into Unity textures and shows them as the game cursor.
 * Initialize works out the theme name and size from environment variables, the X display and the
 * user's default theme index. It then loads each cursor kind into a shared static dictionary,
 * trying a list of alternative theme names for each. Apply picks the frames for a kind, falling
 * back to Arrow, chooses the animation frame from unscaled time, and calls Cursor.SetCursor only
 * when something changed. Apply does nothing until Initialize succeeds, and Shutdown destroys the
 * loaded textures.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace WiresNativeCursorSupport
{
    internal static class LinuxNativeCursorBackend
    {
        /// <summary>
        /// Both names carry the library's major version, the form the runtime linker resolves on
        /// installed systems.
        /// </summary>
        private const string XcursorLib = "libXcursor.so.1";
        private const string X11Lib     = "libX11.so.6";

        /// <summary>
        /// Returns an XcursorImages pointer for one cursor name in the given theme and nominal
        /// size, or zero when the theme has no such cursor; LoadImages releases it with
        /// XcursorImagesDestroy.
        /// </summary>
        [DllImport(XcursorLib, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr XcursorLibraryLoadImages(string name, string theme, int size);

        [DllImport(XcursorLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void XcursorImagesDestroy(IntPtr images);

        [DllImport(XcursorLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr XcursorGetTheme(IntPtr display);

        [DllImport(XcursorLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int XcursorGetDefaultSize(IntPtr display);

        /// <summary>
        /// Called with zero, Xlib opens the display named by the DISPLAY environment variable, and
        /// it returns zero when no X server or XWayland can be reached.
        /// </summary>
        [DllImport(X11Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr XOpenDisplay(IntPtr displayName);

        [DllImport(X11Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Mirrors the C XcursorImage layout field for field, because PtrToStructure reads it
        /// straight from native memory, so order and widths must not change. pixels points to
        /// width*height packed 32-bit ARGB values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XcursorImageNative
        {
            internal uint version;
            internal uint size;
            internal uint width;
            internal uint height;
            internal uint xhot;
            internal uint yhot;
            internal uint delay;
            internal IntPtr pixels;
        }

        /// <summary>
        /// Mirrors XcursorImages: nimage counts the entries of the images array, which holds
        /// pointers to XcursorImage structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XcursorImagesNative
        {
            internal int nimage;
            internal IntPtr images;
            internal IntPtr name;
        }

        /// <summary>
        /// One animation frame: Hotspot is in texture pixels after any resize, and DelayMs is how
        /// long the frame stays on screen.
        /// </summary>
        private sealed class CursorFrame
        {
            internal Texture2D Texture;
            internal Vector2 Hotspot;
            internal int DelayMs;
        }

        /// <summary>
        /// TotalDelayMs sums the frame delays, each raised to at least 1 ms, so it equals the cycle
        /// length that GetFrameIndex walks through.
        /// </summary>
        private sealed class CursorFrames
        {
            internal readonly System.Collections.Generic.List<CursorFrame> Frames =
                new System.Collections.Generic.List<CursorFrame>();
            internal int TotalDelayMs;
        }

        /// <summary>
        /// Holds only kinds for which some theme name produced at least one frame; GetFrames relies
        /// on a missing key to fall back to Arrow.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<NativeCursorKind, CursorFrames> Cursors =
            new System.Collections.Generic.Dictionary<NativeCursorKind, CursorFrames>();

        private static string  _theme;
        private static int     _size;
        private static bool    _initialized;
        /// <summary>
        /// Starts true so the first Apply always sets the cursor; MarkDirty and RestoreDefault set
        /// it again to force the next Apply through.
        /// </summary>
        private static bool    _dirty = true;
        private static NativeCursorKind _appliedKind = NativeCursorKind.Arrow;
        /// <summary>
        /// -1 matches no real frame index, so after a reset the next Apply cannot look like a
        /// repeat of the frame already shown.
        /// </summary>
        private static int     _appliedFrame = -1;

        internal static bool Initialized => _initialized;

        internal static bool Initialize()
        {
            try
            {
                // Xcursor is the cursor-theme library the X server and Wayland
                // compositors consult. Reading this theme gives us the same arrow,
                // hand and I-beam shapes the desktop session actually uses.
                ResolveThemeAndSize();
                // Clearing before loading lets a later Initialize rebuild the table without
                // keeping kinds from an earlier theme.
                Cursors.Clear();

                // Each LoadKind call tries its names left to right and keeps the first that yields
                // frames, so the order decides which theme image wins when several exist.
                LoadKind(NativeCursorKind.Arrow, "left_ptr", "default", "arrow");
                LoadKind(NativeCursorKind.Hand, "pointer", "hand2", "hand1");
                LoadKind(NativeCursorKind.Text, "text", "xterm");
                // No portable system move cursor exists. Prefer the theme's own
                // grabbing/move image.
                LoadKind(NativeCursorKind.Move, "grabbing", "closedhand", "fleur", "move");
                LoadKind(NativeCursorKind.ResizeHorizontal, "ew-resize", "sb_h_double_arrow", "size_hor");
                LoadKind(NativeCursorKind.ResizeVertical, "ns-resize", "sb_v_double_arrow", "size_ver");
                LoadKind(NativeCursorKind.Crosshair, "crosshair", "cross");
                LoadKind(NativeCursorKind.Working, "progress", "left_ptr_watch", "half-busy", "watch");
                LoadKind(NativeCursorKind.Wait, "wait", "watch", "progress");

                // Arrow is the fallback for every missing kind, so without it the backend stays
                // off even if other kinds loaded.
                _initialized = Cursors.ContainsKey(NativeCursorKind.Arrow);
                if (!_initialized)
                {
                    Plugin.Log?.LogError(
                        "Linux system cursor theme could not supply an Arrow cursor. " +
                        "Native cursor support will stay inactive.");
                    return false;
                }

                // Nine is the number of LoadKind calls above.
                Plugin.Log?.LogInfo(
                    $"Initialized Linux system cursor-theme backend " +
                    $"(theme='{_theme ?? "default"}', size={_size}px, " +
                    $"loaded states={Cursors.Count}/9). " +
                    "Cursor images come from the desktop Xcursor theme and are " +
                    "displayed through Unity, so the same backend works under X11, " +
                    "XWayland and native Wayland.");
                return true;
            }
            catch (DllNotFoundException e)
            {
                Plugin.Log?.LogError(
                    "Linux libXcursor is unavailable; native cursor support cannot " +
                    "load the desktop cursor theme. " + e.Message);
                _initialized = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Could not initialize Linux system cursor backend: " + e.Message);
                _initialized = false;
                return false;
            }
        }

        internal static void Apply(NativeCursorKind kind, bool force)
        {
            if (!_initialized) return;

            // A kind with no loaded images resolves to Arrow's frames; the result is null only
            // when Arrow is missing as well.
            var frames = GetFrames(kind);
            if (frames == null || frames.Frames.Count == 0) return;

            int frameIndex = GetFrameIndex(frames);
            // Skips the native call when the same kind and frame are already showing, so calling
            // Apply every frame costs only the frame lookup; force or the dirty flag bypasses
            // this.
            if (!force && !_dirty && kind == _appliedKind && frameIndex == _appliedFrame)
                return;

            var frame = frames.Frames[frameIndex];
            Cursor.SetCursor(frame.Texture, frame.Hotspot, CursorMode.Auto);
            _appliedKind = kind;
            _appliedFrame = frameIndex;
            _dirty = false;
        }

        internal static void MarkDirty() => _dirty = true;

        internal static void RestoreDefault()
        {
            // A null texture makes Unity return to the platform's default cursor.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            // Marking dirty and forgetting the frame makes the next Apply set the theme cursor
            // again, even for the same kind.
            _dirty = true;
            _appliedFrame = -1;
            _appliedKind = NativeCursorKind.Arrow;
        }

        internal static void Shutdown()
        {
            // The textures use HideAndDontSave, so Unity does not unload them on its own; they are
            // destroyed here before the table is emptied.
            foreach (var cursor in Cursors.Values)
            {
                foreach (var frame in cursor.Frames)
                    if (frame.Texture != null) UnityEngine.Object.Destroy(frame.Texture);
            }
            Cursors.Clear();
            _initialized = false;
            _dirty = true;
            _appliedFrame = -1;
        }

        private static CursorFrames GetFrames(NativeCursorKind kind)
        {
            CursorFrames cursor;
            if (Cursors.TryGetValue(kind, out cursor)) return cursor;
            Cursors.TryGetValue(NativeCursorKind.Arrow, out cursor);
            return cursor;
        }

        private static int GetFrameIndex(CursorFrames frames)
        {
            // Still cursors, and animations whose total delay is not positive, always show their
            // first frame.
            if (frames.Frames.Count <= 1 || frames.TotalDelayMs <= 0)
                return 0;

            // Example: delays of 100, 200 and 300 ms give TotalDelayMs 600. At 2.35 s of unscaled
            // time, elapsed is 2350 % 600 = 550; the running frame ends are 100, 300 and 600, and
            // 550 < 600 selects frame 2. Unscaled time keeps the animation going while game time
            // is paused or slowed.
            int elapsed = (int)(Time.unscaledTime * 1000.0f) % frames.TotalDelayMs;
            int frameEndMs = 0;
            for (int i = 0; i < frames.Frames.Count; i++)
            {
                // Uses the same 1 ms minimum as TotalDelayMs in LoadImages, so the frame ends
                // cover exactly the modulo range.
                int delay = Math.Max(1, frames.Frames[i].DelayMs);
                frameEndMs += delay;
                if (elapsed < frameEndMs) return i;
            }
            return frames.Frames.Count - 1;
        }

        private static void ResolveThemeAndSize()
        {
            // Sources are applied in rising priority: environment variables, then what the X
            // display reports, then DesktopCursorSize.Preferred for the size. The theme index file
            // is read only if no theme name was found.
            _theme = Environment.GetEnvironmentVariable("XCURSOR_THEME");
            _size = 0;
            string sizeText = Environment.GetEnvironmentVariable("XCURSOR_SIZE");
            // TryParse writes 0 when the text is not a number, which leaves the size unset for the
            // later steps.
            if (!string.IsNullOrEmpty(sizeText)) Int32.TryParse(sizeText, out _size);

            IntPtr display = IntPtr.Zero;
            try
            {
                display = XOpenDisplay(IntPtr.Zero);
                if (display != IntPtr.Zero)
                {
                    IntPtr themePtr = XcursorGetTheme(display);
                    if (themePtr != IntPtr.Zero)
                    {
                        string dynamicTheme = Marshal.PtrToStringAnsi(themePtr);
                        if (!string.IsNullOrEmpty(dynamicTheme)) _theme = dynamicTheme;
                    }
                    int defaultSize = XcursorGetDefaultSize(display);
                    if (defaultSize > 0) _size = defaultSize;
                }
            }
            catch { /* The standard Xcursor theme lookup below remains a safe path. */ }
            finally
            {
                // The display is opened only to query theme and size, so it is closed at once
                // whatever happened above.
                if (display != IntPtr.Zero)
                {
                    try { XCloseDisplay(display); }
                    catch { /* Process cleanup still returns the X handle. */ }
                }
            }

            if (string.IsNullOrEmpty(_theme)) _theme = ReadDefaultThemeInheritance();
            // Example: XCURSOR_SIZE=32 and a display default of 48 leave 48; a positive Preferred
            // value would replace that, and 24 is used only when no source gave a positive size.
            int desktopSize = DesktopCursorSize.Preferred();
            if (desktopSize > 0) _size = desktopSize;
            if (_size <= 0) _size = 24;
        }

        private static string ReadDefaultThemeInheritance()
        {
            // Games and lightweight WMs do not always set XCURSOR_THEME, but the
            // user's default theme index records the configured theme. Resolving
            // inheritance from that file avoids falling back to a missing "default"
            // cursor theme when the desktop simply inherits Bibata, Breeze, etc.
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string[] candidates = {
                    System.IO.Path.Combine(home, ".icons", "default", "index.theme"),
                    System.IO.Path.Combine(home, ".local", "share", "icons", "default", "index.theme"),
                };
                // The ~/.icons file is checked first. The first existing file with a non-empty
                // Inherits value decides the theme, and a file without one lets the search go on.
                foreach (var candidate in candidates)
                {
                    if (!System.IO.File.Exists(candidate)) continue;
                    foreach (var raw in System.IO.File.ReadAllLines(candidate))
                    {
                        var line = raw.Trim();
                        if (!line.StartsWith("Inherits=", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Only the first inherited theme counts: Inherits=ThemeA,ThemeB yields
                        // ThemeA, and ';' or ':' split the list the same way.
                        string inherited = line.Substring("Inherits=".Length).Trim();
                        int fallback = inherited.IndexOfAny(new[] { ',', ';', ':' });
                        if (fallback >= 0) inherited = inherited.Substring(0, fallback).Trim();
                        if (!string.IsNullOrEmpty(inherited)) return inherited;
                    }
                }
            }
            catch { /* Environment is still the preferred source. */ }
            // Null leaves _theme empty, so LoadImages passes null as the theme.
            return null;
        }

        private static void LoadKind(NativeCursorKind kind, params string[] names)
        {
            foreach (var name in names)
            {
                var frames = LoadImages(name);
                if (frames == null || frames.Frames.Count == 0) continue;

                Cursors[kind] = frames;
                Plugin.Log?.LogDebug(
                    $"Linux cursor '{kind}' -> Xcursor '{name}' " +
                    $"({frames.Frames.Count} frame(s)).");
                return;
            }

            // Reached only when every name failed; the kind gets no entry, and Apply then uses
            // Arrow through GetFrames.
            Plugin.Log?.LogWarning(
                $"Linux cursor theme has no native image for '{kind}'. " +
                "Arrow will be used for that state.");
        }

        private static CursorFrames LoadImages(string name)
        {
            IntPtr images = XcursorLibraryLoadImages(name, _theme, _size);
            if (images == IntPtr.Zero) return null;
            try
            {
                var native = Marshal.PtrToStructure<XcursorImagesNative>(images);
                // An empty image set counts as not found, so LoadKind moves on to its next name.
                if (native.nimage <= 0 || native.images == IntPtr.Zero) return null;
                var loaded = new CursorFrames();

                for (int index = 0; index < native.nimage; index++)
                {
                    // images is a C array of pointers, so entry index sits index * IntPtr.Size
                    // bytes from its start.
                    IntPtr itemPtr = Marshal.ReadIntPtr(native.images, index * IntPtr.Size);
                    if (itemPtr == IntPtr.Zero) continue;
                    var item = Marshal.PtrToStructure<XcursorImageNative>(itemPtr);
                    // Frames with no pixels, a zero side or a side over 512 are dropped; the 512
                    // cap also keeps width*height far inside int range in CreateTexture.
                    if (item.width == 0 || item.height == 0 || item.pixels == IntPtr.Zero ||
                        item.width > 512 || item.height > 512) continue;

                    var tex = CreateTexture(name, item);
                    if (tex == null) continue;

                    // Xcursor hotspots are in image pixels from the top-left corner, the same
                    // origin Unity's Cursor.SetCursor uses.
                    Vector2 hotspot = new Vector2(item.xhot, item.yhot);
                    // Scale the frame to the preferred size while keeping the hotspot aligned.
                    tex = DesktopCursorSize.Resize(
                        tex, _size, ref hotspot, (int)item.size);
                    var cursorFrame = new CursorFrame {
                        Texture = tex,
                        Hotspot = hotspot,
                        DelayMs = (int)item.delay,
                    };
                    loaded.Frames.Add(cursorFrame);
                    loaded.TotalDelayMs += Math.Max(1, cursorFrame.DelayMs);
                }
                // Null when every frame was skipped, which LoadKind treats like a missing name.
                return loaded.Frames.Count > 0 ? loaded : null;
            }
            finally
            {
                // Runs on every path after a non-zero load. CreateTexture has already copied the
                // pixel data into managed arrays, so freeing the native images here leaves the
                // textures intact.
                XcursorImagesDestroy(images);
            }
        }

        private static Texture2D CreateTexture(string cursorName, XcursorImageNative image)
        {
            // The checked casts and product throw OverflowException instead of wrapping; with
            // sides capped at 512 in LoadImages, the count stays at most 262144.
            int width = checked((int)image.width);
            int height = checked((int)image.height);
            int count = checked(width * height);
            int[] pixels = new int[count];
            // Copies the pixels out of native memory before XcursorImagesDestroy frees them.
            Marshal.Copy(image.pixels, pixels, 0, count);

            // Xcursor images store rows top-down with premultiplied alpha. Unity
            // textures start at the bottom row and expect a straight alpha channel.
            Color32[] colors = new Color32[count];
            for (int y = 0; y < height; y++)
            {
                // Flips the rows: source row 0 lands on the last destination row.
                int destRow = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    int argb = pixels[y * width + x];
                    // Each pixel is one packed ARGB word; the shifts take alpha, red, green and
                    // blue from the high byte down.
                    byte a = (byte)((uint)argb >> 24);
                    byte r = (byte)((uint)argb >> 16);
                    byte g = (byte)((uint)argb >> 8);
                    byte b = (byte)argb;
                    // Fully opaque and fully transparent pixels are left alone: alpha 255 would
                    // divide by itself for no change, and alpha 0 would divide by zero.
                    if (a > 0 && a < 255)
                    {
                        r = Unpremultiply(r, a);
                        g = Unpremultiply(g, a);
                        b = Unpremultiply(b, a);
                    }
                    colors[destRow * width + x] = new Color32(r, g, b, a);
                }
            }

            // RGBA32 without mipmaps, and the final false makes the texture sRGB rather than
            // linear.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false) {
                name = "WireNativeCursor_Linux_" + cursorName,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.SetPixels32(colors);
            // Apply(false) uploads the pixels without building mipmaps and keeps the CPU copy
            // readable.
            texture.Apply(false);
            return texture;
        }

        private static byte Unpremultiply(byte value, byte alpha)
        {
            // Rounds value*255/alpha to the nearest integer: value 64 at alpha 128 gives (16320 +
            // 64) / 128 = 128. A channel above alpha would exceed 255, so the result is clamped;
            // 200 at alpha 100 gives 510, stored as 255.
            int value255 = (value * 255 + alpha / 2) / alpha;
            return (byte)Math.Min(value255, 255);
        }
    }
}
