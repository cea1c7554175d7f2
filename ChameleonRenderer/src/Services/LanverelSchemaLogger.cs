/*
 * Appends timestamped blocks of text to a dated log file in a Logs folder under the current
 * directory. Each public method builds a block through Header, adds indented detail lines, and
 * passes it to Write, which appends it under a lock.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace ChameleonRenderer.Services;

/// <summary>Writes the CHAM-SF-SCHEMA log (the schema read from Lanverel: modules and content types) under ./Logs.</summary>
public sealed class LanverelSchemaLogger
{
    public sealed class ModuleLogRow
    {
        public int Index { get; set; }
        public string Title { get; set; } = "";
        public string DataSourceName { get; set; } = "";
        public string[] ProviderNames { get; set; } = Array.Empty<string>();
    }

    private readonly object _writeLock = new();

    /// <summary>
    /// Fixed when the instance is created, so one instance keeps writing to the file named for its
    /// first day, even past midnight.
    /// </summary>
    public string LogFilePath { get; } =
        Path.Combine(Directory.GetCurrentDirectory(), "Logs", "CHAM-SF-SCHEMA-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

    public void LogContentTypes(string operation, int connectionId, IEnumerable<object> contentTypes, string? note = null)
    {
        var text = Header(operation, $"connectionId={connectionId} {note}");
        foreach (var ct in contentTypes)
        {
            var j = JObject.FromObject(ct);
            // Items may be any object; the name falls back from fullTypeName to typeKey to name,
            // and a missing fields array counts as 0.
            var name = (j["fullTypeName"] ?? j["typeKey"] ?? j["name"])?.ToString();
            text.AppendLine($"    {name} fields={(j["fields"] as JArray)?.Count ?? 0}");
        }
        Write(text);
    }

    public void LogModules(string operation, int connectionId, string siteId, IEnumerable<ModuleLogRow> rows)
    {
        var text = Header(operation, $"connectionId={connectionId} siteId={siteId}");
        foreach (var row in rows)
            text.AppendLine($"    [{row.Index}] {row.Title} dataSource={row.DataSourceName} providers={string.Join(",", row.ProviderNames)}");
        Write(text);
    }

    public void LogException(string operation, Exception ex, string? context = null) =>
        Write(Header(operation, context).AppendLine("    " + ex));

    /// <summary>
    /// TrimEnd drops the trailing space left when the context is null or empty.
    /// </summary>
    private static StringBuilder Header(string operation, string? context) =>
        new StringBuilder().AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} CHAM-SF-SCHEMA {operation} {context}".TrimEnd());

    private void Write(StringBuilder text)
    {
        lock (_writeLock)
        {
            // Creates Logs when absent; the lock keeps blocks from concurrent callers from
            // interleaving in the file.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
            File.AppendAllText(LogFilePath, text.ToString());
        }
    }
}
