/*
 * Finds the desktop's preferred cursor size and rescales cursor textures to it. The size comes
 * from XCURSOR_SIZE first, then the KDE cursorSize setting, then the GTK 3 cursor theme size. It
 * returns 0 when none of them yields a value from 8 to 256. Resize scales a texture with
 * nearest-neighbour sampling and moves the hotspot to match.
 */
using System;
using System.IO;
using UnityEngine;

namespace WiresNativeCursorSupport
{
    internal static class DesktopCursorSize
    {
        private const int MinDesktopSize = 8;
        private const int MaxDesktopSize = 256;

        internal static int Preferred()
        {
            // Parse returns 0 for a missing, non-numeric or out-of-range value: "4" gives 0 and
            // "48" gives 48.
            int size = Parse(Environment.GetEnvironmentVariable("XCURSOR_SIZE"));
            if (size > 0) return size;

            string home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home)) return 0;

            // Wine exposes the Linux file system root as drive Z:, so HOME is rewritten only where the
            // process sees Windows paths.
            if (home[0] == '/' && Path.DirectorySeparatorChar == '\\')
                home = "Z:" + home.Replace('/', '\\');

            if (!Directory.Exists(home)) return 0;

            // KDE is checked before GTK; the first positive result wins.
            string kde = Path.Combine(home, ".config", "kcminputrc");
            string gtk = Path.Combine(home, ".config", "gtk-3.0", "settings.ini");
            int kdeSize = ReadSetting(kde, "cursorSize");
            if (kdeSize > 0) return kdeSize;

            int gtkSize = ReadSetting(gtk, "gtk-cursor-theme-size");
            return gtkSize > 0 ? gtkSize : 0;
        }

        private static int Parse(string value)
        {
            int size;
            return int.TryParse(value, out size)
                && size >= MinDesktopSize
                && size <= MaxDesktopSize
                    ? size : 0;
        }

        private static int ReadSetting(string path, string key)
        {
            try
            {
                if (!File.Exists(path)) return 0;

                string[] lines = File.ReadAllLines(path);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' or a leading '=', such as section headers. Keys
                    // match case-insensitively, and the first matching key returns even if its
                    // value parses to 0.
                    if (separator <= 0) continue;

                    if (string.Equals(line.Substring(0, separator).Trim(), key,
                        StringComparison.OrdinalIgnoreCase))
                        return Parse(line.Substring(separator + 1).Trim());
                }
            }
            catch (Exception e)
            {
                // Read errors are logged at debug level and treated as no setting.
                Plugin.Log?.LogDebug("Cursor size configuration unavailable: " + e.Message);
            }

            return 0;
        }

        internal static Texture2D Resize(Texture2D input, int target,
            ref Vector2 hotspot, int nominal = 0)
        {
            if (input == null || target <= 0) return input;

            // A nominal size lets a padded texture scale by its logical size. Example: a 32x32
            // input with target 48 gives scale 1.5 and output 48x48.
            int baseSize = nominal > 0 ? nominal : Math.Max(input.width, input.height);
            if (baseSize == target) return input;

            float scale = (float)target / baseSize;
            // Each output dimension is clamped to between 1 and 256 pixels.
            int width = Mathf.Clamp(Mathf.RoundToInt(input.width * scale), 1, MaxDesktopSize);
            int height = Mathf.Clamp(Mathf.RoundToInt(input.height * scale), 1, MaxDesktopSize);

            Color32[] source = input.GetPixels32();
            Color32[] scaled = new Color32[width * height];

            // Point sampling keeps hard edges instead of adding translucent halos.
            for (int y = 0; y < height; y++)
            {
                // Integer mapping of output rows to source rows: for height 32 to 48, y=47 maps to
                // 47*32/48 = 31. The Min keeps the index in range.
                int sy = Mathf.Min(input.height - 1, y * input.height / height);
                for (int x = 0; x < width; x++)
                {
                    int sx = Mathf.Min(input.width - 1, x * input.width / width);
                    scaled[y * width + x] = source[sy * input.width + sx];
                }
            }

            Texture2D output = new Texture2D(width, height, TextureFormat.RGBA32, false);
            output.name = input.name + "_desktop_size";
            // The output is hidden and not saved with the scene; the caller owns it.
            output.hideFlags = HideFlags.HideAndDontSave;
            output.filterMode = FilterMode.Point;
            output.SetPixels32(scaled);
            output.Apply(false, false);
            // Scales the hotspot by the actual size ratio: (4,4) with 32 to 48 becomes (6,6).
            hotspot = new Vector2(hotspot.x * width / input.width,
                hotspot.y * height / input.height);

            // The input is destroyed only when a new texture is returned, so callers must not use
            // it afterwards. Early returns hand back the input untouched.
            UnityEngine.Object.Destroy(input);
            return output;
        }
    }
}
