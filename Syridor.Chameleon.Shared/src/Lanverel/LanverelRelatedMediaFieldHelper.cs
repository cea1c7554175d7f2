/*
 * Sorts related-media fields into image, document or video kinds from loosely formatted metadata
 * strings, and turns a kind into a canonical import type name or a display label. ClassifyKind
 * runs relatedDataType, then the UI label, the type name and the DB type through
 * ClassifyKindFromToken. Only after those does it retry the whitespace-collapsed label against the
 * generic related-media names, which count as images. ResolveDisplayLabel builds on ClassifyKind
 * and falls back to the raw labels when no kind is found. No state changes between calls; the one
 * regex instance is shared.
 */
using System;
using System.Text.RegularExpressions;

namespace Syridor.Chameleon.Shared.Lanverel
{
    /// <summary>
    /// Generic Lanverel related-media / blob taxonomy helpers.
    /// Resolves canonical import types and user-facing type labels for related image, document, and video fields.
    /// </summary>
    public static class LanverelRelatedMediaFieldHelper
    {
        /// <summary>
        /// Canonical import type names. IsRelatedMediaCanonicalType matches them ignoring case and
        /// surrounding whitespace, and ClassifyKindFromToken also accepts them as tokens.
        /// </summary>
        public const string CanonicalImage = "RelatedImage";
        public const string CanonicalDocument = "RelatedDocument";
        public const string CanonicalVideo = "RelatedVideo";

        /// <summary>
        /// Matches a trailing note such as "(Multiple Images)" or "(multiple file)", with any
        /// whitespace before it, in any letter case; a bare "(multiple)" as written by
        /// GetDisplayLabel is not matched.
        /// </summary>
        private static readonly Regex CardinalitySuffix = new Regex(
            @"\s*\((multiple\s+(images?|videos?|files?))\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// None, the zero value, means the field is not related media; GetCanonicalImportType and
        /// GetDisplayLabel give an empty string for it.
        /// </summary>
        public enum MediaKind
        {
            None = 0,
            Image,
            Document,
            Video
        }

        /// <summary>
        /// Null or blank input gives an empty string; otherwise the value is trimmed, the suffix
        /// removed and the rest trimmed again, so "Gallery (multiple images) " becomes "Gallery".
        /// </summary>
        public static string StripCardinalitySuffix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return CardinalitySuffix.Replace(value.Trim(), string.Empty).Trim();
        }

        /// <summary>
        /// Classify a related-media / blob field from Lanverel metadata (DbType hints, type labels, relatedDataType).
        /// </summary>
        public static MediaKind ClassifyKind(
            string typeName,
            string typeUIName,
            string relatedDataType = null,
            string dbType = null,
            bool allowImageLibrary = false)
        {
            // The image-library flag outranks every string hint, so such a field is always an
            // image.
            if (allowImageLibrary)
            {
                return MediaKind.Image;
            }

            // 1) relatedDataType / DbType CLR tokens (Lanverel API metadata)
            var relatedMediaKind = ClassifyKindFromToken(relatedDataType);
            if (relatedMediaKind != MediaKind.None)
            {
                return relatedMediaKind;
            }

            // The order of these checks sets precedence: a relatedDataType naming
            // Libraries.Model.Video with the UI label "Related Image" still yields Video, and
            // dbType is consulted last.
            var typeUiKind = ClassifyKindFromToken(typeUIName);
            if (typeUiKind != MediaKind.None)
            {
                return typeUiKind;
            }

            var typeTokenKind = ClassifyKindFromToken(typeName);
            if (typeTokenKind != MediaKind.None)
            {
                return typeTokenKind;
            }

            var dbTypeKind = ClassifyKindFromToken(dbType);
            if (dbTypeKind != MediaKind.None)
            {
                return dbTypeKind;
            }

            // 2) Generic related media labels
            var normalized = StripCardinalitySuffix(NormalizeSpaces(typeUIName));
            if (string.IsNullOrEmpty(normalized))
            {
                normalized = StripCardinalitySuffix(NormalizeSpaces(typeName));
            }

            if (IsGenericRelatedMediaLabel(normalized))
            {
                return MediaKind.Image;
            }

            return MediaKind.None;
        }

        /// <summary>
        /// Any value other than the three media kinds, None included, maps to an empty string.
        /// </summary>
        public static string GetCanonicalImportType(MediaKind kind)
        {
            switch (kind)
            {
                case MediaKind.Image:
                    return CanonicalImage;
                case MediaKind.Document:
                    return CanonicalDocument;
                case MediaKind.Video:
                    return CanonicalVideo;
                default:
                    return string.Empty;
            }
        }

        /// <summary>Compact type column label for exporter UI, e.g. Related Document (multiple).</summary>
        public static string GetDisplayLabel(MediaKind kind, bool allowMultipleImages, bool allowMultipleVideos, bool allowMultipleFiles)
        {
            if (kind == MediaKind.None)
            {
                return string.Empty;
            }

            var baseLabel = kind == MediaKind.Image ? "Related Image"
                : kind == MediaKind.Document ? "Related Document"
                : kind == MediaKind.Video ? "Related Video"
                : string.Empty;

            if (string.IsNullOrEmpty(baseLabel))
            {
                return string.Empty;
            }

            // Each kind reads its own flag: documents use allowMultipleFiles, so Document with
            // only allowMultipleImages set gives "Related Document", while with allowMultipleFiles
            // set it gives "Related Document (multiple)".
            var allowMultiple = kind == MediaKind.Image
                ? allowMultipleImages
                : kind == MediaKind.Document
                    ? allowMultipleFiles
                    : allowMultipleVideos;

            return allowMultiple ? baseLabel + " (multiple)" : baseLabel;
        }

        public static string ResolveDisplayLabel(
            string typeName,
            string typeUIName,
            bool allowMultipleImages,
            bool allowMultipleVideos,
            bool allowMultipleFiles,
            string relatedDataType = null,
            string dbType = null,
            bool allowImageLibrary = false)
        {
            var kind = ClassifyKind(typeName, typeUIName, relatedDataType, dbType, allowImageLibrary);
            if (kind != MediaKind.None)
            {
                return GetDisplayLabel(kind, allowMultipleImages, allowMultipleVideos, allowMultipleFiles);
            }

            // For fields that are not related media the raw labels lose any cardinality suffix but
            // are not whitespace-collapsed.
            var uiPlain = StripCardinalitySuffix(typeUIName ?? string.Empty);
            var typePlain = StripCardinalitySuffix(typeName ?? string.Empty);
            // Prefers the UI label unless it is blank or reads Unknown or (Unknown), then the type
            // name under the same test, else whichever is non-empty, UI first: UI "Unknown" with
            // type "Textstring" gives "Textstring", both "Unknown" gives "Unknown".
            var baseLabel = !string.IsNullOrWhiteSpace(uiPlain) && !IsUnknownTypeLabel(uiPlain)
                ? uiPlain
                : (!string.IsNullOrWhiteSpace(typePlain) && !IsUnknownTypeLabel(typePlain) ? typePlain : (uiPlain.Length > 0 ? uiPlain : typePlain));

            if (string.IsNullOrWhiteSpace(baseLabel))
            {
                return "Unknown";
            }

            // At most one suffix is added, checked images, videos, files in that order, so
            // "Gallery" with the image and file flags set becomes "Gallery (multiple images)";
            // CardinalitySuffix strips exactly these suffixes.
            if (allowMultipleImages)
            {
                return baseLabel + " (multiple images)";
            }

            if (allowMultipleVideos)
            {
                return baseLabel + " (multiple videos)";
            }

            if (allowMultipleFiles)
            {
                return baseLabel + " (multiple files)";
            }

            return baseLabel;
        }

        /// <summary>
        /// Blank input is false; otherwise the value is trimmed and compared ignoring case, so "
        /// relatedvideo " is true.
        /// </summary>
        public static bool IsRelatedMediaCanonicalType(string canonicalType)
        {
            if (string.IsNullOrWhiteSpace(canonicalType))
            {
                return false;
            }

            var t = canonicalType.Trim();
            return t.Equals(CanonicalImage, StringComparison.OrdinalIgnoreCase)
                   || t.Equals(CanonicalDocument, StringComparison.OrdinalIgnoreCase)
                   || t.Equals(CanonicalVideo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the token with its suffix stripped and all spaces removed, so "Related Image"
        /// becomes "RelatedImage". Image rules run first, then video, then document. CLR names
        /// match by substring, and the Relatedimage and Relateddocument substring tests also catch
        /// plurals such as "RelatedImages"; video needs an exact match.
        /// </summary>
        private static MediaKind ClassifyKindFromToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return MediaKind.None;
            }

            var clr = StripCardinalitySuffix(token).Replace(" ", string.Empty);
            if (clr.IndexOf("Libraries.Model.Image", StringComparison.OrdinalIgnoreCase) >= 0
                || clr.Equals("Image", StringComparison.OrdinalIgnoreCase)
                || clr.Equals("RelatedImage", StringComparison.OrdinalIgnoreCase)
                || clr.Equals("SingleImage", StringComparison.OrdinalIgnoreCase)
                || clr.IndexOf("Relatedimage", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MediaKind.Image;
            }

            if (clr.IndexOf("Libraries.Model.Video", StringComparison.OrdinalIgnoreCase) >= 0
                || clr.Equals("Video", StringComparison.OrdinalIgnoreCase)
                || clr.Equals("RelatedVideo", StringComparison.OrdinalIgnoreCase))
            {
                return MediaKind.Video;
            }

            if (clr.IndexOf("Libraries.Model.Document", StringComparison.OrdinalIgnoreCase) >= 0
                || clr.Equals("Document", StringComparison.OrdinalIgnoreCase)
                || clr.Equals("RelatedDocument", StringComparison.OrdinalIgnoreCase)
                || clr.IndexOf("Relateddocument", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MediaKind.Document;
            }

            // Last resort on the stripped token with its spaces kept, so each generic label form
            // is recognized per token as an image.
            if (IsGenericRelatedMediaLabel(StripCardinalitySuffix(token)))
            {
                return MediaKind.Image;
            }

            return MediaKind.None;
        }

        /// <summary>
        /// Blank input is false. Space characters are removed before most comparisons, all ignoring
        /// case, so "related MEDIA" matches. "Single image" has no space-free form and matches only
        /// when written with exactly one space.
        /// </summary>
        private static bool IsGenericRelatedMediaLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            var t = label.Replace(" ", string.Empty);
            return t.Equals("RelatedMedia", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("RelatedData", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("Relatedimage", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("Relatedmedia", StringComparison.OrdinalIgnoreCase)
                   || label.Equals("Related data", StringComparison.OrdinalIgnoreCase)
                   || label.Equals("Related media", StringComparison.OrdinalIgnoreCase)
                   || label.Equals("Related image", StringComparison.OrdinalIgnoreCase)
                   || label.Equals("Single image", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects a non-null value; ResolveDisplayLabel passes only StripCardinalitySuffix
        /// results, which are never null.
        /// </summary>
        private static bool IsUnknownTypeLabel(string value)
        {
            return string.Equals(value.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value.Trim(), "(Unknown)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or blank input gives an empty string; otherwise, after trimming, each run of
        /// whitespace, tabs and line breaks included, becomes one space.
        /// </summary>
        private static string NormalizeSpaces(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            return Regex.Replace(value.Trim(), @"\s+", " ");
        }
    }
}
