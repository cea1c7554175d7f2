using System;
using System.Collections.Generic;
using System.IO;

namespace Syridor.Chameleon.CustomSources;

/// <summary>
/// Filesystem layout helpers for <c>CustomSources</c> (configurable root; default is next to the executable).
/// </summary>
public static class CustomSourcesLayout
{
    private static Func<string>? _rootResolver;

    /// <summary>
    /// Registers the directory containing <c>CustomSources</c> (full path). Call once at process startup.
    /// If never called, falls back to <c>AppContext.BaseDirectory</c> / <c>CustomSources</c>.
    /// </summary>
    public static void Configure(Func<string> rootDirectoryResolver)
    {
        _rootResolver = rootDirectoryResolver ?? throw new ArgumentNullException(nameof(rootDirectoryResolver));
    }

    /// <summary>
    /// Directory that holds one folder per custom source (<c>…/CustomSources</c> in the typical layout).
    /// Uses the configured resolver when set; otherwise the application base directory
    /// (or the current directory if that is unavailable) combined with <c>CustomSources</c>.
    /// </summary>
    public static string GetRootDirectory()
    {
        if (_rootResolver == null)
        {
            // BaseDirectory can be empty in some hosts; the current directory is the fallback.
            var baseDir = AppContext.BaseDirectory;
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Directory.GetCurrentDirectory();
            return Path.GetFullPath(Path.Combine(baseDir, "CustomSources"));
        }

        // The resolver's result is made absolute here so callers always get a full path, even from
        // a relative resolver.
        return Path.GetFullPath(_rootResolver());
    }

    /// <summary>Validates a single path segment (no traversal). Throws <see cref="ArgumentException"/> if invalid.</summary>
    public static string SanitizeFolderName(string raw)
    {
        if (!TrySanitizeFolderName(raw, out var sanitized, out var error))
            throw new ArgumentException(error ?? "Invalid folder name.");
        return sanitized;
    }

    /// <summary>
    /// Same validation as <see cref="SanitizeFolderName"/> without throwing (GUI-friendly).
    /// </summary>
    public static bool TrySanitizeFolderName(string? raw, out string sanitized, out string? error)
    {
        sanitized = null!;
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Folder name is required.";
            return false;
        }

        var trimmed = raw.Trim();
        // The limit applies after trimming, so surrounding spaces don't count toward the 120
        // characters.
        if (trimmed.Length > 120)
        {
            error = "Folder name must be at most 120 characters.";
            return false;
        }

        // The invalid file-name characters include the platform's directory separators, so a name
        // can't span more than one segment.
        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = "Folder name contains invalid characters.";
            return false;
        }

        // Checked separately, though on Windows these characters are already among the invalid
        // file-name characters.
        foreach (var c in Path.GetInvalidPathChars())
        {
            if (trimmed.IndexOf(c) >= 0)
            {
                error = "Folder name contains invalid characters.";
                return false;
            }
        }

        sanitized = trimmed;
        return true;
    }

    public static string GetSubfolderFullPath(string folderName)
    {
        var name = SanitizeFolderName(folderName);
        // Trailing separators are stripped so that the prefix check below compares like with like.
        var root = GetRootDirectory().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, name));
        // The resolved path must start with the root and be longer than it; "." resolves to the
        // root itself and is rejected by the length check. The comparison ignores case.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length)
            throw new ArgumentException("Invalid folder name.");
        return full;
    }

    public static void EnsureRootDirectoryExists()
    {
        Directory.CreateDirectory(GetRootDirectory());
    }

    /// <summary>Creates the subfolder and an empty <c>manifest.json</c> if the file is missing.</summary>
    public static void EnsureSubfolderWithManifest(string folderName)
    {
        // The root is created first so that creating the subfolder and writing the manifest have a
        // parent to go into.
        EnsureRootDirectoryExists();
        var path = GetSubfolderFullPath(folderName);
        Directory.CreateDirectory(path);
        var manifest = Path.Combine(path, "manifest.json");
        // An existing manifest is never overwritten; only a missing one is created as "{}".
        if (!File.Exists(manifest))
            File.WriteAllText(manifest, "{}\r\n", System.Text.Encoding.UTF8);
    }

    /// <summary>Immediate child directories under <see cref="GetRootDirectory"/> (names only).</summary>
    public static IReadOnlyList<(string Name, bool HasManifest)> ListSubfolders()
    {
        EnsureRootDirectoryExists();
        var root = GetRootDirectory();
        // Reached only if the root vanished between its creation and this check.
        if (!Directory.Exists(root)) return Array.Empty<(string, bool)>();

        var list = new List<(string, bool)>();
        foreach (var dir in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(dir);
            if (string.IsNullOrEmpty(name)) continue;
            var hasManifest = File.Exists(Path.Combine(dir, "manifest.json"));
            list.Add((name, hasManifest));
        }

        // Names are sorted case-insensitively so the listing order is stable regardless of
        // filesystem enumeration order.
        list.Sort((a, b) => string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase));
        return list;
    }
}
