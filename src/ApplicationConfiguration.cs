internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales once to the primary monitor's DPI at startup. AboutForm's 96-DPI
        // AutoScale baseline relies on this. On net48 the mode is the DpiAwareness key in App.config.
    }
}
