using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;

namespace PelroTec.Agent;

/// <summary>Shared brand identity: orange palette (#FC6900 Orange / #DE5800 OrangeDark) and
/// embedded marks (app icon, logo, monogram) that gracefully degrade to null if a resource is missing.</summary>
[SupportedOSPlatform("windows")]
internal static class Brand
{
    public static readonly Color Orange = Color.FromArgb(0xFC, 0x69, 0x00);
    public static readonly Color OrangeDark = Color.FromArgb(0xDE, 0x58, 0x00);

    private static Icon? _icon;
    private static Image? _logo;
    private static Image? _monogram;

    /// <summary>
    /// The ??= caches only non-null results, so a missing or failed resource is tried again on
    /// every access.
    /// </summary>
    public static Icon? AppIcon => _icon ??= Load<Icon>("app.ico", s => new Icon(s));
    public static Image? Logo => _logo ??= Load<Image>("logo.png", s => Image.FromStream(s));
    public static Image? Monogram => _monogram ??= Load<Image>("monogram.png", s => Image.FromStream(s));

    private static T? Load<T>(string name, Func<Stream, T?> factory) where T : class
    {
        // Any failure, including an unreadable image, yields null instead of an exception.
        try
        {
            // Manifest names carry the "PelroTec.Brand." prefix, so embedded files must use that
            // logical name.
            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelroTec.Brand." + name);
            if (resource is null) return null;
            // Image.FromStream keeps the source stream alive for the lifetime of the image,
            // so copy to memory first to leave this scope clean.
            var ms = new MemoryStream();
            resource.CopyTo(ms);
            // Rewind after copying, or the factory would read from the end and see no data.
            ms.Position = 0;
            return factory(ms);
        }
        catch { return null; }
    }
}
