using System.Drawing;

namespace WelmeRel.Properties;

internal static class Resources
{
    /// <summary>
    /// The logo embedded from Properties/logo.png (a blank placeholder).
    /// </summary>
    internal static Bitmap logo =>
        new(typeof(Resources).Assembly.GetManifestResourceStream("WelmeRel.Properties.logo.png")!);
}
