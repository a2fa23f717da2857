/*
 * Exercises the bridge end to end: jobs are sent over loopback TCP, and the file written to
 * SpoolDir for the printer is compared byte for byte. Each test gets a free port and saves one
 * enabled endpoint on it. A test then either drives the MainForm buttons or builds a
 * PrintBridgeService directly with Bridge. Spool and archive folders are listed before a job, so
 * the new file is found by difference. Waits go through WaitFor because jobs are handled on pool
 * threads and appear in the log later.
 */
using System.Net;
using System.Net.Sockets;
using PdvPrintBridge.Models;
using PdvPrintBridge.Services;
using Xunit;
using static PdvPrintBridge.Tests.TestSupport;

namespace PdvPrintBridge.Tests;

public sealed class PrintBridgeTests
{
    /// <summary>
    /// The job holds zero and 0xFF bytes, so the byte-for-byte comparisons fail if anything on the
    /// path treats it as text.
    /// </summary>
    private static readonly byte[] Job = { 0x1B, 0x40, (byte)'P', (byte)'e', (byte)'d', (byte)'i', (byte)'d', (byte)'o', 0x0A, 0x00, 0xFF, 0x1D, 0x56, 0x00 };
    /// <summary>
    /// A new instance per test means every test gets its own port from FreePort.
    /// </summary>
    private readonly int _port = FreePort();

    public PrintBridgeTests() => SaveSettings(new AppSettings { Printers = { Endpoint("Termica80", _port) } });

    [Fact]
    public void Iniciar_serves_the_port_and_prints_each_job_raw()
    {
        using var form = Open();
        // Spool files present now are excluded when PrintedBytes looks for the job's file.
        var before = SpoolFiles();

        Click(form, "_btnStart");

        Assert.Equal("Em execução", Field<Label>(form, "_statusLabel").Text);
        Assert.False(Field<Button>(form, "_btnStart").Enabled);
        Assert.True(Field<Button>(form, "_btnStop").Enabled);
        // SendJob closes the connection when it returns, which ends the job for the bridge.
        SendJob(_port, Job);
        WaitFor(() => LogText(form).Contains($"{Job.Length} bytes enviados para 'Termica80'"));
        Assert.Equal(Job, PrintedBytes("Termica80", before));
    }

    [Fact]
    public void Arquivar_jobs_also_writes_each_job_to_the_archive_folder()
    {
        const string archive = @"C:\impressoes";
        // Existing archive files are noted, so exactly one new file is expected after the job.
        var archived = Directory.Exists(archive) ? Directory.GetFiles(archive) : Array.Empty<string>();
        using var form = Open();
        Field<CheckBox>(form, "_chkArchive").Checked = true;
        Click(form, "_btnStart");

        SendJob(_port, Job);
        // The archive is written before printing, so once the print is logged the file is already
        // there.
        WaitFor(() => LogText(form).Contains("bytes enviados"));

        var file = Directory.GetFiles(archive).Except(archived).Single();
        Assert.Equal(Job, File.ReadAllBytes(file));
        // Removes the archived file so later runs start without it.
        File.Delete(file);
    }

    [Fact]
    public void Parar_closes_the_port()
    {
        using var form = Open();
        Click(form, "_btnStart");
        // Accepts makes a real connection; after Stop the same attempt is refused.
        Assert.True(Accepts(_port));

        Click(form, "_btnStop");

        Assert.False(Accepts(_port));
        Assert.Equal("Parado", Field<Label>(form, "_statusLabel").Text);
        Assert.True(Field<Button>(form, "_btnStart").Enabled);
    }

    [Fact]
    public void Iniciar_servidores_ao_abrir_starts_the_listeners_once_shown()
    {
        SaveSettings(new AppSettings { AutoStartServers = true, Printers = { Endpoint("Termica80", _port) } });

        using var form = Open();

        // Autostart happens after the window is shown, so the status is polled instead of read at
        // once.
        WaitFor(() => Field<Label>(form, "_statusLabel").Text == "Em execução");
        Assert.True(Accepts(_port));
    }

    [Fact]
    public void Without_an_enabled_endpoint_nothing_starts()
    {
        var disabled = Endpoint("Termica80", _port);
        disabled.Enabled = false;
        SaveSettings(new AppSettings { Printers = { disabled } });
        // Uses the service without a window; Bridge loads the settings first, which
        // StartWithCurrentSettings depends on.
        using var bridge = Bridge(new LogService());

        var error = Assert.Throws<InvalidOperationException>(bridge.StartWithCurrentSettings);

        Assert.Contains("Nenhuma impressora ativa", error.Message);
        Assert.False(bridge.IsRunning);
        Assert.False(Accepts(_port));
    }

    [Fact]
    public void A_port_in_use_leaves_nothing_listening()
    {
        var taken = new TcpListener(IPAddress.Any, FreePort());
        taken.Start();
        try
        {
            // The busy endpoint comes second, so the first port is opened and must be closed again
            // by the rollback.
            var busyPort = ((IPEndPoint)taken.LocalEndpoint).Port;
            SaveSettings(new AppSettings { Printers = { Endpoint("Termica80", _port), Endpoint("Cozinha", busyPort) } });
            using var bridge = Bridge(new LogService());

            var error = Assert.Throws<InvalidOperationException>(bridge.StartWithCurrentSettings);

            Assert.Contains($"porta {busyPort}", error.Message);
            Assert.False(bridge.IsRunning);
            Assert.False(Accepts(_port));
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void A_printer_that_is_not_installed_is_logged_and_the_next_job_still_prints()
    {
        var goodPort = FreePort();
        SaveSettings(new AppSettings { Printers = { Endpoint("Fantasma", _port), Endpoint("Cozinha", goodPort) } });
        var log = new LogService();
        using var bridge = Bridge(log);
        bridge.StartWithCurrentSettings();
        var before = SpoolFiles();

        SendJob(_port, Job);
        // Waits for the error line that names the missing printer and carries the native error
        // code from the spooler.
        WaitFor(() => log.Entries.Any(e => e.Contains("'Fantasma'") && e.Contains("1801")));
        SendJob(goodPort, Job);
        WaitFor(() => log.Entries.Any(e => e.Contains("enviados para 'Cozinha'")));

        // The other endpoint still prints, and no spool file exists for the missing printer.
        Assert.Equal(Job, PrintedBytes("Cozinha", before));
        Assert.Empty(Directory.GetFiles(SpoolDir, "Fantasma-*"));
    }

    /// <summary>
    /// Builds a service over the shared settings file and loads it, the order that starting
    /// requires.
    /// </summary>
    private static PrintBridgeService Bridge(LogService log)
    {
        var bridge = new PrintBridgeService(log, new SettingsStore());
        bridge.LoadSettings();
        return bridge;
    }
}
