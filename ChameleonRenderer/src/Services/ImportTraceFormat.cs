using System.Text.RegularExpressions;
using Syridor.Chameleon.Shared.Models;

namespace ChameleonRenderer.Services;

/// <summary>Short texts for import trace steps.</summary>
public static class ImportTraceFormat
{
    /// <summary>The error detail of a Lanverel call on one line, cut to at most <paramref name="max"/> characters.</summary>
    public static string ShortLanverelErrorSummary(string? detail, int max)
    {
        if (string.IsNullOrWhiteSpace(detail))
            return "no detail";
        var line = Regex.Replace(detail.Trim(), @"\s+", " ");
        return line.Length <= max ? line : line[..Math.Max(0, max - 1)] + "…";
    }

    public static string ItemLine(BaseModel item) => $"Item \"{item.Name}\" ({item.Id}, {item.TemplateName})";
}
