namespace PdvPrintBridge.Models;

/// <summary>
/// One TCP port served for one Windows printer. The grid binds these properties by name.
/// </summary>
public sealed class PrinterEndpoint
{
    public string Alias { get; set; } = string.Empty;
    public string WindowsPrinterName { get; set; } = string.Empty;
    public int Port { get; set; } = 9100;
    public bool Enabled { get; set; } = true;
}
