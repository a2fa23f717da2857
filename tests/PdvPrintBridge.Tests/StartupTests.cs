/*
 * Checks the start-with-Windows option against the current user's Run registry value, and checks
 * the minimized start that this value launches. Dispose deletes the value after each test, so a
 * run leaves no login entry behind.
 */
using Microsoft.Win32;
using PdvPrintBridge.Models;
using Xunit;
using static PdvPrintBridge.Tests.TestSupport;

namespace PdvPrintBridge.Tests;

public sealed class StartupTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public StartupTests() => SaveSettings(new AppSettings());

    [Fact]
    public void Iniciar_com_o_Windows_writes_the_Run_entry_and_turns_on_autostart()
    {
        using var form = Open();
        var startWithWindows = Field<CheckBox>(form, "_chkStartWithWindows");

        // Checking the box writes the quoted executable path with --minimized, turns on server
        // autostart as well, and saves both options.
        startWithWindows.Checked = true;

        Assert.Equal($"\"{Application.ExecutablePath}\" --minimized", RunValue());
        Assert.True(Field<CheckBox>(form, "_chkAutoStart").Checked);
        var saved = LoadSettings();
        Assert.True(saved.StartWithWindows && saved.AutoStartServers);

        startWithWindows.Checked = false;

        Assert.Null(RunValue());
        Assert.False(LoadSettings().StartWithWindows);
    }

    [Fact]
    public void A_minimized_start_stays_in_the_tray_and_starts_the_listeners()
    {
        var port = FreePort();
        SaveSettings(new AppSettings { AutoStartServers = true, Printers = { Endpoint("Termica80", port) } });

        // Opens as a login start would: the window stays hidden, the tray icon is shown and
        // autostart starts the listeners.
        using var form = Open(startMinimized: true);

        WaitFor(() => Field<Label>(form, "_statusLabel").Text == "Em execução");
        Assert.False(form.Visible);
        Assert.True(Field<NotifyIcon>(form, "_trayIcon").Visible);
        Assert.True(Accepts(port));

        // The first tray menu item brings the window back.
        Field<ContextMenuStrip>(form, "_trayMenu").Items[0].PerformClick();
        Pump();
        Assert.True(form.Visible);
    }

    public void Dispose()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.DeleteValue(AppBranding.AppName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Returns null when either the key or the value is missing.
    /// </summary>
    private static object? RunValue()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(AppBranding.AppName);
    }
}
