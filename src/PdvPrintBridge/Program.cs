namespace PdvPrintBridge;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The start-with-Windows entry passes --minimized, so a login start stays in the tray.
        var startMinimized = args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
        Application.Run(new MainForm(startMinimized));
    }
}
