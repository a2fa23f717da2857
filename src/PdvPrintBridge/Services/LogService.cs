namespace PdvPrintBridge.Services;

/// <summary>
/// Activity log kept in memory. Listener threads log too, so every access takes the lock, and
/// Changed is raised on the logging thread after each line.
/// </summary>
internal sealed class LogService
{
    private readonly object _sync = new();
    private readonly List<string> _entries = new();

    public event Action? Changed;

    public IReadOnlyList<string> Entries
    {
        get
        {
            lock (_sync)
                return _entries.ToArray();
        }
    }

    public void Info(string message) => Add("INFO", message);

    public void Warning(string message) => Add("AVISO", message);

    public void Error(string message) => Add("ERRO", message);

    private void Add(string level, string message)
    {
        lock (_sync)
            _entries.Add($"[{DateTime.Now:dd/MM/yyyy HH:mm:ss}] {level}: {message}");
        Changed?.Invoke();
    }
}
