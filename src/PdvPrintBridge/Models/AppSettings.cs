/*
 * Persisted settings: the printer endpoints to serve and four switches for startup, tray closing
 * and job archiving.
 */
namespace PdvPrintBridge.Models;

public sealed class AppSettings
{
    public List<PrinterEndpoint> Printers { get; set; } = new();
    public bool StartWithWindows { get; set; }
    public bool AutoStartServers { get; set; }
    public bool MinimizeToTrayOnClose { get; set; }
    public bool SaveJobArchive { get; set; }
}
