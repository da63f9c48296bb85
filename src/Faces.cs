/*
 * Loads the bundled serif from an embedded resource once and keeps it in Family for the setup
 * screens. When the resource is missing, unreadable or holds another family, it falls back to an
 * installed serif. Load must run before Family is read, and until then Source stays "none".
 * Licence reads a second embedded resource as UTF-8 text.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

// The serif the setup screens draw with, loaded from the program's resources.
static class Faces
{
    public const string Name = "XPedition Serif";
    public const string Resource = "XPeditionSerif.ttf";

    // Kept for the life of the program: a font taken from memory and left to be collected
    // draws nothing.
    static PrivateFontCollection pfc;
    /// <summary>
    /// Null until Load runs, and set on every path through Load, with the generic serif as the last
    /// resort.
    /// </summary>
    public static FontFamily Family;

    public static void Load()
    {
        if (Family != null) return;
        try
        {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (s != null)
                {
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    // AddMemoryFont takes a pointer and a length, so the resource bytes are first
                    // copied into a block of unmanaged memory held in mem.
                    mem = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, mem, data.Length);
                    pfc = new PrivateFontCollection();
                    pfc.AddMemoryFont(mem, data.Length);
                    // Only the first family is taken, and only if its name equals Name, so a
                    // resource holding some other font falls through to the fallback below.
                    if (pfc.Families.Length > 0 && pfc.Families[0].Name == Name)
                    {
                        Family = pfc.Families[0];
                        Source = "memory";
                    }
                }
            }
        }
        catch (Exception) { }
        if (Family == null)
        {
            // The FontFamily constructor throws when the named family is not installed, and the
            // catch then uses the generic serif.
            try { Family = new FontFamily("Palatino Linotype"); }
            catch (Exception) { Family = FontFamily.GenericSerif; }
            Source = "fallback";
        }
    }

    /// <summary>
    /// Records which path Load took: "memory" or "fallback".
    /// </summary>
    public static string Source = "none";

    static IntPtr mem = IntPtr.Zero;

    // The licence text of the bundled font.
    public static string Licence()
    {
        using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("XPeditionSerif-OFL.txt"))
        {
            if (s == null) return null;
            using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
        }
    }
}
