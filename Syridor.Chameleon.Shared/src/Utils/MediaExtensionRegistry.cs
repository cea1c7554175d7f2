/*
 * Classifies file extensions as image, video or document using three case-insensitive sets held in
 * static state. The static constructor fills the sets with built-in defaults, and Configure or
 * ConfigureFromStrings can later replace any category for the whole process. Lookups normalize the
 * incoming extension and then check set membership, and GetMediaCategory tests image, video and
 * document in that order. GuessImageMimeFromExtension works from its own fixed switch and does not
 * read the sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syridor.Chameleon.Shared.Utils
{
    /// <summary>
    ///     Extensible registry to evaluate whether a file extension should be treated as
    ///     image, video or document. Provides sensible defaults and allows configuration
    ///     from projects (via simple strings) without changing core logic.
    /// </summary>
    public static class MediaExtensionRegistry
    {
        /// <summary>
        /// Entries are stored without a leading dot; OrdinalIgnoreCase makes "PNG" and "png" the
        /// same member.
        /// </summary>
        private static readonly HashSet<string> _imageExtensions;
        private static readonly HashSet<string> _videoExtensions;
        private static readonly HashSet<string> _documentExtensions;

        static MediaExtensionRegistry()
        {
            // We use a case-insensitive HashSet for direct comparison
            _imageExtensions    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _videoExtensions    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _documentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            SetDefaults();
        }

        private static void SetDefaults()
        {
            // The three default lists share no extension, so category order does not affect the
            // defaults.
            var images = new[] { "jpg", "jpeg", "png", "gif", "webp", "svg", "bmp", "ico", "tiff", "tif" };
            var videos = new[] { "mp4", "webm", "ogv", "mov", "avi", "mkv", "wmv", "flv", "m4v", "weba", "oga", "opus" };
            var docs   = new[] { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "csv", "odt", "ods", "odp" };

            foreach (var e in images) _imageExtensions.Add(e);
            foreach (var e in videos) _videoExtensions.Add(e);
            foreach (var e in docs)   _documentExtensions.Add(e);
        }

        /// <summary>
        ///     Configure the registry by passing enumerables of extensions (without dots).
        ///     Each non-null enumerable replaces the existing extensions of its category.
        /// </summary>
        public static void Configure(IEnumerable<string> imageExtensions = null, IEnumerable<string> videoExtensions = null, IEnumerable<string> documentExtensions = null)
        {
            // A null argument keeps that category as it is, while a non-null but empty one clears
            // it, after which no extension falls in that category. Blank entries are dropped, and
            // each kept entry is trimmed and loses all leading dots, so " ..JPG" is stored as
            // "JPG".
            if (imageExtensions != null)
            {
                _imageExtensions.Clear();
                foreach (var e in imageExtensions.Where(x => !string.IsNullOrWhiteSpace(x)))
                    _imageExtensions.Add(e.Trim().TrimStart('.'));
            }

            if (videoExtensions != null)
            {
                _videoExtensions.Clear();
                foreach (var e in videoExtensions.Where(x => !string.IsNullOrWhiteSpace(x)))
                    _videoExtensions.Add(e.Trim().TrimStart('.'));
            }

            if (documentExtensions != null)
            {
                _documentExtensions.Clear();
                foreach (var e in documentExtensions.Where(x => !string.IsNullOrWhiteSpace(x)))
                    _documentExtensions.Add(e.Trim().TrimStart('.'));
            }
        }

        /// <summary>
        ///     Configure using simple comma/semicolon separated strings.
        /// </summary>
        public static void ConfigureFromStrings(string imageExtensions = null, string videoExtensions = null, string documentExtensions = null)
        {
            // Splits on commas and semicolons and drops empty pieces; Configure trims leftover
            // spaces, so "jpg; .png" configures jpg and png. A null string leaves its category
            // unchanged, but "" clears it.
            Configure(
                imageExtensions?.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries),
                videoExtensions?.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries),
                documentExtensions?.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool IsImage(string extension)
        {
            var ext = NormalizeExtension(extension);
            return !string.IsNullOrEmpty(ext) && _imageExtensions.Contains(ext);
        }

        public static bool IsVideo(string extension)
        {
            var ext = NormalizeExtension(extension);
            return !string.IsNullOrEmpty(ext) && _videoExtensions.Contains(ext);
        }

        public static bool IsDocument(string extension)
        {
            var ext = NormalizeExtension(extension);
            return !string.IsNullOrEmpty(ext) && _documentExtensions.Contains(ext);
        }

        /// <summary>
        /// Image wins over video, and video over document, if a configured extension appears in
        /// more than one set; blank input gives Unknown.
        /// </summary>
        public static MediaCategory GetMediaCategory(string extension)
        {
            var ext = NormalizeExtension(extension);
            if (string.IsNullOrEmpty(ext))
                return MediaCategory.Unknown;

            if (_imageExtensions.Contains(ext)) return MediaCategory.Image;
            if (_videoExtensions.Contains(ext)) return MediaCategory.Video;
            if (_documentExtensions.Contains(ext)) return MediaCategory.Document;

            return MediaCategory.Unknown;
        }

        /// <summary>MIME type of an image extension (with or without its dot); other extensions give application/octet-stream.</summary>
        public static string GuessImageMimeFromExtension(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return "application/octet-stream";
            }

            // Strips every leading dot and lowercases, so ".PNG" gives image/png; tif, tiff and
            // any non-image extension fall to application/octet-stream.
            switch (ext.TrimStart('.').ToLowerInvariant())
            {
                case "jpg":
                case "jpeg":
                    return "image/jpeg";
                case "png":
                    return "image/png";
                case "gif":
                    return "image/gif";
                case "webp":
                    return "image/webp";
                case "svg":
                    return "image/svg+xml";
                case "bmp":
                    return "image/bmp";
                case "ico":
                    return "image/x-icon";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Removes only one leading dot, so ".png" matches but "..png" is looked up as ".png" and
        /// is found in no set, since stored entries never start with a dot. Blank input gives null,
        /// which every caller treats as no match.
        /// </summary>
        private static string NormalizeExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension)) return null;
            var ext = extension.Trim();
            if (ext.StartsWith(".")) ext = ext.Substring(1);
            return ext.ToLowerInvariant();
        }
    }
}
