using Microsoft.Win32;

namespace PdvPrintBridge.Services;

/// <summary>
/// The current user's Run entry that starts the program at login, minimized to the tray.
/// </summary>
internal sealed class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(AppBranding.AppName, $"\"{Application.ExecutablePath}\" --minimized");
        else
            key.DeleteValue(AppBranding.AppName, throwOnMissingValue: false);
    }
}
