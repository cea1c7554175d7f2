using System;

namespace Syridor.Chameleon.CustomSources;

/// <summary>
/// Stable node ids for the custom physical filesystem tree and JSON structure nodes under manifest files.
/// </summary>
public static class CustomSourceNodeIds
{
    public const string RootId = "custom-root";

    public static string PhysicalDir(string relativePath) =>
        "d|" + NormalizeRel(relativePath);

    public static string PhysicalFile(string relativePath) =>
        "f|" + NormalizeRel(relativePath);

    /// <summary>JSON pointer under a manifest file (RFC 6901-like JSON Pointer syntax).</summary>
    public static string JsonNode(string jsonFileRelativePath, string jsonPointer)
    {
        // An empty pointer means the document root, "/"; a pointer without a leading slash gets
        // one, so "a/b" and "/a/b" map to the same id.
        var p = string.IsNullOrEmpty(jsonPointer) ? "/" : jsonPointer;
        if (!p.StartsWith("/", StringComparison.Ordinal)) p = "/" + p;
        // The pointer is percent-escaped so any '|' inside it can't clash with the separator; the
        // file path is not escaped and must not contain '|'.
        return "j|" + NormalizeRel(jsonFileRelativePath) + "|" + Uri.EscapeDataString(p);
    }

    /// <summary>
    /// Backslashes become forward slashes and outer slashes are trimmed, so "\\a\\b\\" and "a/b"
    /// give the same id; null or whitespace yields "".
    /// </summary>
    public static string NormalizeRel(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return "";
        return relativePath.Replace('\\', '/').Trim('/');
    }

    public static bool TryParsePhysicalDir(string? id, out string relativePath)
    {
        relativePath = null!;
        if (string.IsNullOrEmpty(id) || !id.StartsWith("d|", StringComparison.Ordinal)) return false;
        relativePath = NormalizeRel(id.Substring(2));
        return true;
    }

    public static bool TryParsePhysicalFile(string? id, out string relativePath)
    {
        relativePath = null!;
        if (string.IsNullOrEmpty(id) || !id.StartsWith("f|", StringComparison.Ordinal)) return false;
        relativePath = NormalizeRel(id.Substring(2));
        return true;
    }

    public static bool TryParseJsonNode(string? id, out string jsonFileRelativePath, out string jsonPointer)
    {
        jsonFileRelativePath = null!;
        jsonPointer = null!;
        if (string.IsNullOrEmpty(id) || !id.StartsWith("j|", StringComparison.Ordinal)) return false;
        var rest = id.Substring(2);
        var sep = rest.IndexOf('|');
        // The first '|' splits path from pointer, so an empty path (sep 0) or an empty escaped
        // pointer is rejected rather than defaulted.
        if (sep <= 0 || sep >= rest.Length - 1) return false;
        jsonFileRelativePath = NormalizeRel(rest.Substring(0, sep));
        var escaped = rest.Substring(sep + 1);
        try
        {
            // Malformed escapes are kept as they are; any exception here gives a false result.
            jsonPointer = Uri.UnescapeDataString(escaped);
            if (string.IsNullOrEmpty(jsonPointer)) jsonPointer = "/";
            if (!jsonPointer.StartsWith("/", StringComparison.Ordinal)) jsonPointer = "/" + jsonPointer;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Physical continuation folders only (tree nodes). Manifest JSON nodes are never used as scan roots.</summary>
    public static bool IsPhysicalContainer(string nodeId)
    {
        // The root id carries no "d|" prefix, so it needs its own check.
        if (string.Equals(nodeId, RootId, StringComparison.Ordinal)) return true;
        return TryParsePhysicalDir(nodeId, out _);
    }
}
