/*
 * Runs the raw TCP print servers. LoadSettings takes a snapshot from SettingsStore, and
 * StartWithCurrentSettings opens a listener for each enabled endpoint and starts an accept loop
 * for it. Each accepted connection is read to its end on a pool thread, numbered, optionally
 * archived to disk and handed to RawPrinterHelper. Success and failure of a job are reported
 * through LogService rather than thrown. Stop closes the listeners, which makes the pending
 * accepts fail and ends their loops. LoadSettings must run before starting, because the initial
 * settings have no printers and starting would then throw.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using PdvPrintBridge.Models;

namespace PdvPrintBridge.Services;

/// <summary>
/// Serves each enabled printer as a raw TCP print server (9100 style). Every byte that one client
/// sends until it closes the connection is one job, printed RAW on the endpoint's Windows printer.
/// </summary>
internal sealed class PrintBridgeService : IDisposable
{
    /// <summary>
    /// Fixed archive location, created on demand by ArchiveJob the first time a job is archived.
    /// </summary>
    private const string ArchiveFolder = @"C:\impressoes";

    private readonly LogService _log;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// One listener per running endpoint; IsRunning is derived from this count, and Stop empties
    /// it.
    /// </summary>
    private readonly List<TcpListener> _listeners = new();
    /// <summary>
    /// Replaced only by LoadSettings; HandleJob reads SaveJobArchive from it for every job.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Shared by all endpoints and raised with Interlocked because jobs finish on different pool
    /// threads, so numbers are unique across ports.
    /// </summary>
    private int _jobCounter;

    public PrintBridgeService(LogService log, SettingsStore settingsStore)
    {
        _log = log;
        _settingsStore = settingsStore;
    }

    public bool IsRunning => _listeners.Count > 0;

    public void LoadSettings()
    {
        _settings = _settingsStore.Load();
    }

    /// <summary>
    /// Opens one listener per enabled endpoint. If any port fails, the ones already opened are
    /// closed again, so the bridge runs all or nothing.
    /// </summary>
    public void StartWithCurrentSettings()
    {
        // Disabled endpoints are skipped; an all-disabled list counts as empty and throws below.
        var endpoints = _settings.Printers.Where(p => p.Enabled).ToList();
        if (endpoints.Count == 0)
            throw new InvalidOperationException("Nenhuma impressora ativa configurada. Adicione ou ative uma impressora.");

        foreach (var endpoint in endpoints)
        {
            TcpListener listener;
            try
            {
                // Binds every local interface, so clients on the network and on loopback both
                // reach the port.
                listener = new TcpListener(IPAddress.Any, endpoint.Port);
                listener.Start();
            }
            catch (Exception ex)
            {
                // Rolls back the listeners opened so far. For example, with endpoints on 9101 and
                // 9102 and 9102 busy, 9101 is opened, then closed here, and the error names 9102.
                Stop();
                throw new InvalidOperationException(
                    $"Não foi possível abrir a porta {endpoint.Port} ('{endpoint.Alias}'): {ex.Message}", ex);
            }

            _listeners.Add(listener);
            _log.Info($"Servidor '{endpoint.Alias}' ouvindo na porta {endpoint.Port} → '{endpoint.WindowsPrinterName}'.");
            // The loop is not awaited; it runs until Stop closes this listener.
            _ = AcceptLoopAsync(listener, endpoint);
        }
    }

    public void Stop()
    {
        if (_listeners.Count == 0)
            return;

        foreach (var listener in _listeners)
            listener.Stop();
        _listeners.Clear();
        _log.Info("Servidores parados.");
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(TcpListener listener, PrinterEndpoint endpoint)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                // ConfigureAwait(false) keeps the loop on pool threads instead of returning to the
                // UI thread.
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException)
            {
                // Stop closed the listener.
                return;
            }

            // Each connection gets its own task, so a slow sender does not hold up the next accept
            // on the same port.
            _ = Task.Run(() => HandleJob(client, endpoint));
        }
    }

    private void HandleJob(TcpClient client, PrinterEndpoint endpoint)
    {
        byte[] job;
        try
        {
            using (client)
            using (var buffer = new MemoryStream())
            {
                // CopyTo reads until the client closes its side, which is what marks the end of
                // one job.
                client.GetStream().CopyTo(buffer);
                job = buffer.ToArray();
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Falha ao receber job em '{endpoint.Alias}' (porta {endpoint.Port}): {ex.Message}");
            return;
        }

        // The number is drawn only after a complete receipt, so failed receipts use no number.
        var number = Interlocked.Increment(ref _jobCounter);
        // Archiving runs before printing, and its own errors are logged there, so a failed archive
        // does not stop the print.
        if (_settings.SaveJobArchive)
            ArchiveJob(job, endpoint, number);

        try
        {
            RawPrinterHelper.SendBytes(endpoint.WindowsPrinterName, job, $"{AppBranding.AppName} - {endpoint.Alias} #{number}");
            _log.Info($"Job de '{endpoint.Alias}' (porta {endpoint.Port}): {job.Length} bytes enviados para '{endpoint.WindowsPrinterName}'.");
        }
        catch (Exception ex)
        {
            // For spooler failures the native Windows error code is put into the log line.
            var cause = ex is Win32Exception win32 ? $"erro do Windows {win32.NativeErrorCode} ({win32.Message})" : ex.Message;
            _log.Error($"Falha ao imprimir job de '{endpoint.Alias}' (porta {endpoint.Port}) em '{endpoint.WindowsPrinterName}': {cause}.");
        }
    }

    private void ArchiveJob(byte[] job, PrinterEndpoint endpoint, int number)
    {
        try
        {
            Directory.CreateDirectory(ArchiveFolder);
            // The file name combines a millisecond timestamp, the port and the job number, so two
            // jobs never share a name.
            var path = Path.Combine(ArchiveFolder, $"job_{DateTime.Now:yyyyMMdd_HHmmss_fff}_porta{endpoint.Port}_{number}.prn");
            File.WriteAllBytes(path, job);
            _log.Info($"Job arquivado em {path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Falha ao arquivar job de '{endpoint.Alias}': {ex.Message}");
        }
    }
}
