/*
 * Finds and rewrites <img> tags in an HTML string with regular expressions, without parsing the
 * document. A tag is matched from "<img" to the first ">", and attribute values are read only when
 * quoted with single or double quotes. ReplaceImgSrcValues builds an ImgInlineReplacementContext
 * for each tag, hands it to a caller's mapping function, and writes a changed src back into that
 * tag alone, leaving the rest of the HTML as it was. The other helpers detect img tags, list
 * distinct src values and test whether a src points under /media/.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Syridor.Chameleon.Shared.Utils
{
    /// <summary>
    /// Snapshot of one matched tag given to a mapping callback: the trimmed src, the trimmed
    /// data-udi (null when absent or blank) and the untouched tag text.
    /// </summary>
    public sealed class ImgInlineReplacementContext
    {
        public string RawSrc { get; set; }
        public string RawDataUdi { get; set; }
        public string FullImgTag { get; set; }
    }

    public static class HtmlInlineImageHelpers
    {
        public static bool IsRelativeSiteMediaUrl(string decodedSrc)
        {
            if (string.IsNullOrWhiteSpace(decodedSrc))
                return false;

            var src = decodedSrc.Trim();
            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("//", StringComparison.Ordinal)
                || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The query string is cut off before the path test and a missing leading slash is
            // added, so "media/a.jpg?w=10" becomes "/media/a.jpg" and returns true. Bare "/media/"
            // returns false because a file part must follow it.
            var pathOnly = src;
            var q = pathOnly.IndexOf('?');
            if (q >= 0)
                pathOnly = pathOnly.Substring(0, q);

            if (pathOnly.StartsWith("?", StringComparison.Ordinal))
                return false;

            if (!pathOnly.StartsWith("/", StringComparison.Ordinal))
                pathOnly = "/" + pathOnly.TrimStart('/');

            return pathOnly.StartsWith("/media/", StringComparison.OrdinalIgnoreCase) && pathOnly.Length > "/media/".Length;
        }

        public static bool HtmlContainsImgSrc(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return false;

            return ImgSrcRegex.IsMatch(html) || ImgWithUmbMediaUdiRegex.IsMatch(html);
        }

        public static IEnumerable<string> EnumerateImgSrcValues(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                yield break;

            // Values are trimmed before the ordinal, case-sensitive de-duplication and are yielded
            // in first-seen order.
            var seen = new HashSet<string>();
            foreach (Match m in ImgSrcRegex.Matches(html))
            {
                var v = m.Groups["src"]?.Value;
                if (string.IsNullOrWhiteSpace(v))
                    continue;

                v = v.Trim();
                if (seen.Add(v))
                    yield return v;
            }
        }

        public static IEnumerable<ImgInlineReplacementContext> EnumerateImgTagContexts(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                yield break;

            // Unlike EnumerateImgSrcValues, this yields every qualifying tag, duplicates included;
            // tags without a non-blank quoted src are skipped.
            foreach (Match m in ImgTagRegex.Matches(html))
            {
                var attrs = m.Groups["attrs"]?.Value ?? "";
                if (!TryGetHtmlAttribute(attrs, "src", out var src) || string.IsNullOrWhiteSpace(src))
                    continue;

                TryGetHtmlAttribute(attrs, "data-udi", out var udi);
                yield return new ImgInlineReplacementContext
                {
                    RawSrc = src.Trim(),
                    RawDataUdi = string.IsNullOrWhiteSpace(udi) ? null : udi.Trim(),
                    FullImgTag = m.Value
                };
            }
        }

        public static string ReplaceImgSrcValues(string html, Func<string, string> mapSrc)
        {
            if (string.IsNullOrEmpty(html) || mapSrc == null)
                return html;

            return ReplaceImgSrcValues(html, ctx => mapSrc(ctx.RawSrc));
        }

        public static string ReplaceImgSrcValues(string html, Func<ImgInlineReplacementContext, string> map)
        {
            if (string.IsNullOrEmpty(html) || map == null)
                return html;

            // Each tag is handled on its own. A tag without a usable src, a mapper that throws, or
            // a result that is empty or ordinally equal to the trimmed src all leave the tag
            // exactly as matched.
            return ImgTagRegex.Replace(html, match =>
            {
                var attrs = match.Groups["attrs"]?.Value ?? "";
                if (!TryGetHtmlAttribute(attrs, "src", out var rawSrc) || string.IsNullOrWhiteSpace(rawSrc))
                    return match.Value;

                TryGetHtmlAttribute(attrs, "data-udi", out var rawUdi);

                var ctx = new ImgInlineReplacementContext
                {
                    RawSrc = rawSrc.Trim(),
                    RawDataUdi = string.IsNullOrWhiteSpace(rawUdi) ? null : rawUdi.Trim(),
                    FullImgTag = match.Value
                };

                string mapped;
                try
                {
                    mapped = map(ctx);
                }
                catch
                {
                    return match.Value;
                }

                if (string.IsNullOrEmpty(mapped) || string.Equals(mapped, ctx.RawSrc, StringComparison.Ordinal))
                    return match.Value;

                return ReplaceQuotedAttrValue(match.Value, "src", mapped);
            });
        }

        internal static bool TryGetHtmlAttribute(string attrs, string attrName, out string value)
        {
            value = "";
            if (string.IsNullOrWhiteSpace(attrs) || string.IsNullOrWhiteSpace(attrName))
                return false;

            // The name must follow the start of the attribute text, whitespace or '/', so looking
            // up "src" does not hit "data-src". The lazy value ends at the next quote of the same
            // kind as the opening quote.
            var rx = new Regex(@"(?:^|[\s/])" + Regex.Escape(attrName) + @"\s*=\s*(['""])(?<v>.*?)\1",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
            var m = rx.Match(attrs);
            if (!m.Success)
                return false;

            // A present but blank value returns false; the value itself is not trimmed here.
            value = m.Groups["v"].Value ?? "";
            return !string.IsNullOrWhiteSpace(value);
        }

        static string ReplaceQuotedAttrValue(string imgTag, string attrName, string newValue)
        {
            // Rewrites only the first matching attribute (count: 1) and keeps its original quote
            // character. A quote of that same kind inside the new value becomes an entity, e.g.
            // a"b inside double quotes becomes a&quot;b.
            var rx = new Regex(
                @"((?<=[\s/])" + Regex.Escape(attrName) + @"\s*=\s*)(['""])(.*?)\2",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

            return rx.Replace(imgTag, match =>
            {
                var q = match.Groups[2].Value;
                var escaped = newValue.IndexOf(q, StringComparison.Ordinal) >= 0
                    ? newValue.Replace(q, q == "\"" ? "&quot;" : "&#39;")
                    : newValue;
                return match.Groups[1].Value + q + escaped + q;
            }, count: 1);
        }

        /// <summary>
        /// The lookbehind requires whitespace or '/' before src, the same attribute rule
        /// TryGetHtmlAttribute uses.
        /// </summary>
        private static readonly Regex ImgSrcRegex = new Regex(
            @"<img\b[^>]*(?<=[\s/])src\s*=\s*(['""])(?<src>.*?)\1",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex ImgTagRegex = new Regex(
            @"<img\b(?<attrs>[^>]*)>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex ImgWithUmbMediaUdiRegex = new Regex(
            @"<img\b[^>]*\bdata-udi\s*=\s*(['""])umb://media/",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
