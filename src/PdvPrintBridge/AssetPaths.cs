/*
 * Resolves image paths in the Assets folder under the application's base directory; every access
 * rebuilds the path.
 */
namespace PdvPrintBridge;

internal static class AssetPaths
{
    private static string AssetsDir => Path.Combine(AppContext.BaseDirectory, "Assets");

    public static string Logo => Path.Combine(AssetsDir, "elravia-logo.png");

    public static string Mascot => Path.Combine(AssetsDir, "diin-mascot.png");

    public static string AppIcon => Path.Combine(AssetsDir, "diin-print-icon.png");
}
