/*
 * Shared helpers for all test classes: building and showing MainForm, reading private fields by
 * reflection, pumping the message loop, polling with a deadline and talking to ports over
 * loopback. The static constructor points the settings and spool output at a fresh temp folder
 * before any helper runs, so every test in the process shares that folder. Parallel runs are off
 * because tests share that settings file, the Run registry value and the archive folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using PdvPrintBridge.Models;
using PdvPrintBridge.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdvPrintBridge.Tests;

/// <summary>
/// Points the settings file (XDG_CONFIG_HOME under Mono) and the spooler stand-in's output
/// (WINSPOOL_STUB_DIR) at a folder of this test run, away from the user's own.
/// </summary>
internal static class TestSupport
{
    public static readonly string SpoolDir;

    static TestSupport()
    {
        // A new GUID per process gives each run a folder of its own.
        var root = Path.Combine(Path.GetTempPath(), $"pdvprintbridge-tests-{Guid.NewGuid():N}");
        SpoolDir = Path.Combine(root, "spool");
        Directory.CreateDirectory(SpoolDir);
        // Set before any SettingsStore use, since the static constructor runs before the first
        // member access.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("WINSPOOL_STUB_DIR", SpoolDir);
    }

    public static void SaveSettings(AppSettings settings) => new SettingsStore().Save(settings);

    public static AppSettings LoadSettings() => new SettingsStore().Load();

    public static PrinterEndpoint Endpoint(string printer, int port) =>
        new() { Alias = "Caixa", WindowsPrinterName = printer, Port = port, Enabled = true };

    public static MainForm Open(bool startMinimized = false)
    {
        var form = new MainForm(startMinimized);
        // Showing and then pumping lets the form's load and shown handlers run before a test
        // inspects it.
        form.Show();
        Pump();
        return form;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static void Click(object owner, string buttonField) => Field<Button>(owner, buttonField).PerformClick();

    public static string LogText(MainForm form)
    {
        // Pumps first so pending UI updates, such as new log lines, are applied before the text is
        // read.
        Pump();
        return Field<TextBox>(form, "_logBox").Text;
    }

    public static void Pump()
    {
        // Five rounds of DoEvents with 10 ms sleeps, about 50 ms in total, give posted work and
        // short background steps time to land.
        for (var i = 0; i < 5; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void WaitFor(Func<bool> condition)
    {
        // Fifteen-second deadline; each failed check pumps messages, so UI-thread updates can make
        // the condition true.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not met in time.");
            Pump();
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is released again for the test to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void SendJob(int port, byte[] job)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        // Disposing the client on return closes the connection, which marks the end of the job.
        client.GetStream().Write(job, 0, job.Length);
    }

    public static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            // A refused connection throws SocketException, which is read as nothing listening.
            return false;
        }
    }

    /// <summary>The one file the spooler stand-in wrote for this printer since the test began.</summary>
    public static byte[] PrintedBytes(string printer, ISet<string> before) =>
        File.ReadAllBytes(Directory.GetFiles(SpoolDir, printer + "-*").Single(f => !before.Contains(f)));

    /// <summary>
    /// Snapshot of the spool folder, passed later to PrintedBytes as the files to ignore.
    /// </summary>
    public static HashSet<string> SpoolFiles() => new(Directory.GetFiles(SpoolDir));

    /// <summary>
    /// First throws when no printer is installed.
    /// </summary>
    public static string FirstInstalledPrinter() =>
        System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().First();
}
