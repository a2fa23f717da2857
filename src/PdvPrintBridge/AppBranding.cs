/*
 * Holds the product's display strings and PIX key constants, and derives the version text together
 * with the title, tooltip and footer strings built from them.
 */
using System.Reflection;

namespace PdvPrintBridge;

internal static class AppBranding
{
    public const string AppName = "Diin Print";
    public const string Tagline = "USB → Rede TCP 9100 para o PDV+";
    public const string Developer = "ELRAVIA Soluções Digitais";
    public const string WebsiteUrl = "https://elravia.app";
    public const string WebsiteLabel = "elravia.app";
    public const string PixKeyCnpj = "12345678000195";
    public const string PixKeyCnpjDisplay = "12.345.678/0001-95";

    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";

    public static string WindowTitle => $"{AppName} v{Version}";

    public static string TrayTooltip => $"{AppName} — {Tagline}";

    public static string FooterText =>
        $"© {Developer}  ·  {WebsiteLabel}  ·  v{Version}";
}
