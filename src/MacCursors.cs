/*
 * Reads a live macOS system cursor through the Objective-C runtime and turns it into a Unity
 * texture with a matching hotspot. Read maps a cursor kind to an NSCursor class method and takes
 * that cursor's image. It converts the image's TIFF data to PNG bytes through NSBitmapImageRep and
 * loads them with Unity's ImageConversion. The small Send helpers wrap objc_msgSend with the
 * argument and return shape each message needs. A failure or an unmapped kind yields null with a
 * zero hotspot.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace WiresNativeCursorSupport
{
    internal static class MacCursors
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";

        [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
        /// <summary>
        /// objc_msgSend is declared several times with different signatures, because each call must
        /// use the exact argument and return types of the method it reaches.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr msgSend(IntPtr o, IntPtr sel);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr msgSend_arg(IntPtr o, IntPtr sel, IntPtr a);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr msgSend_args(IntPtr o, IntPtr sel, IntPtr a, IntPtr b);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern NSPoint msgSend_point(IntPtr o, IntPtr sel); // NSPoint is two C doubles
        /// <summary>
        /// An Objective-C BOOL is a single byte, so the return is marshaled as I1.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool msgSend_bool(IntPtr o, IntPtr sel, IntPtr a);

        /// <summary>
        /// NSSize has the same two-double layout, so Read also reads the image size through this
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NSPoint { public double X; public double Y; }

        /// <summary>
        /// Found by reflection, so the code needs no compile-time reference to
        /// ImageConversionModule; it is null when that module is absent, and Read then returns
        /// null.
        /// </summary>
        private static readonly MethodInfo LoadImage =
            Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        // The live system cursor as a PNG with the hotspot in texture pixels.
        internal static Texture2D Read(NativeCursorKind kind, out Vector2 hotspot)
        {
            hotspot = Vector2.zero;
            try
            {
                var nsCursor = Cursor(kind);
                if (nsCursor == IntPtr.Zero) return null;

                var image = Send(nsCursor, "image");
                if (image == IntPtr.Zero) return null;

                var size    = SendPoint(image, "size");       // points (logical pixels)
                var hs      = SendPoint(nsCursor, "hotSpot"); // points
                var tiff    = Send(image, "TIFFRepresentation");
                var rep     = SendArg(Class("NSBitmapImageRep"), "imageRepWithData:", tiff);
                if (rep == IntPtr.Zero) return null;

                // NSBitmapImageFileTypePNG = 4, no PNG properties.
                var png     = SendPng(rep, Sel("representationUsingType:properties:"), 4, IntPtr.Zero);
                if (png == IntPtr.Zero) return null;

                // NSData length is a pointer-sized unsigned value returned in the pointer
                // register, hence the double cast.
                var length  = (int)(long)Send(png, "length");
                var bytesPtr = Send(png, "bytes");
                if (length <= 0 || bytesPtr == IntPtr.Zero) return null;

                var data = new byte[length];
                Marshal.Copy(bytesPtr, data, 0, length);

                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                // PNG's dimensions. Point filtering keeps the cursor pixels sharp.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Wire's Native Cursor " + kind, hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
                if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { tex, data, false }))
                {
                    // Destroyed here because the caller never receives it; on success the returned
                    // texture belongs to the caller.
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                // Points -> texture pixels. The image carries the real backing scale
                // (2x on Retina), and the hotspot has to line up on that image.
                float scale = size.X > 0 ? tex.width / (float)size.X : 1f;
                // Example: a 16-point-wide image loaded as a 32-pixel texture gives scale 2, so a
                // hotspot of (4, 5) points becomes (8, 10) pixels.
                hotspot = new Vector2((float)hs.X * scale, (float)hs.Y * scale);
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Couldn't read the macOS " + kind + " cursor: " + e.Message);
                return null;
            }
        }

        private static IntPtr Cursor(NativeCursorKind kind)
        {
            // Selectors are availability-checked in ClassCursor because sending an
            // unrecognized selector to a class object would be fatal.
            if (kind == NativeCursorKind.Arrow) return ClassCursor("arrowCursor");
            if (kind == NativeCursorKind.Hand)  return ClassCursor("pointingHandCursor");
            if (kind == NativeCursorKind.Text)  return ClassCursor("IBeamCursor");
            if (kind == NativeCursorKind.Working || kind == NativeCursorKind.Wait)
                return ClassCursor("busyButClickableCursor");
            if (kind == NativeCursorKind.Move)  return ClassCursor("closedHandCursor", "openHandCursor");
            // Crosshair and the resize kinds have no mapping here and get zero, so Read returns
            // null for them.
            return IntPtr.Zero;
        }

        private static IntPtr ClassCursor(params string[] names)
        {
            var cls = Class("NSCursor");
            if (cls == IntPtr.Zero) return IntPtr.Zero;
            // Names are tried in order, so Move uses the closed hand and falls back to the open
            // hand.
            foreach (var name in names)
            {
                var sel = Sel(name);
                if (sel == IntPtr.Zero || !msgSend_bool(cls, Sel("respondsToSelector:"), sel))
                    continue;
                var cursor = msgSend(cls, sel);
                if (cursor != IntPtr.Zero) return cursor;
            }
            return IntPtr.Zero;
        }

        private static IntPtr Class(string name) { return objc_getClass(name); }
        private static IntPtr Sel(string name)   { return sel_registerName(name); }
        private static IntPtr Send(IntPtr o, string sel) { return msgSend(o, Sel(sel)); }
        private static IntPtr SendArg(IntPtr o, string sel, IntPtr a) { return msgSend_arg(o, Sel(sel), a); }
        private static NSPoint SendPoint(IntPtr o, string sel) { return msgSend_point(o, Sel(sel)); }
        private static IntPtr SendPng(IntPtr o, IntPtr sel, IntPtr type, IntPtr props) { return msgSend_args(o, sel, type, props); }
    }
}
