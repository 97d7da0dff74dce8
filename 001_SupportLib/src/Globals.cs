using System.Collections.Generic;

namespace SupportLib
{
    /// <summary>
    /// MimeMap uses the default, case-sensitive comparer, so callers must lower-case the extension
    /// and keep its dot (".PDF" finds nothing). A duplicate key would throw when the type
    /// initialises and make all of Globals unusable. Several extensions share a type (.jpg and
    /// .jpeg, .tif and .tiff, .htm and .html, .mpeg and .mpg), so a type does not lead back to a
    /// single extension.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Lower-case extensions, with their leading dot, to MIME types for the media and documents
        /// the product handles.
        /// </summary>
        public static readonly Dictionary<string, string> MimeMap = new Dictionary<string, string>
        {
            { ".bmp", "image/bmp" },
            { ".gif", "image/gif" },
            { ".ico", "image/x-icon" },
            { ".jpeg", "image/jpeg" },
            { ".jpg", "image/jpeg" },
            { ".png", "image/png" },
            { ".svg", "image/svg+xml" },
            { ".tif", "image/tiff" },
            { ".tiff", "image/tiff" },
            { ".avi", "video/x-msvideo" },
            { ".flv", "video/x-flv" },
            { ".m4v", "video/x-m4v" },
            { ".mov", "video/quicktime" },
            { ".mp4", "video/mp4" },
            { ".mpeg", "video/mpeg" },
            { ".mpg", "video/mpeg" },
            { ".webm", "video/webm" },
            { ".wmv", "video/x-ms-wmv" },
            { ".aac", "audio/aac" },
            { ".m4a", "audio/mp4" },
            { ".mp3", "audio/mpeg" },
            { ".ogg", "audio/ogg" },
            { ".wav", "audio/wav" },
            { ".wma", "audio/x-ms-wma" },
            { ".csv", "text/csv" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".pdf", "application/pdf" },
            { ".ppt", "application/vnd.ms-powerpoint" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { ".rtf", "application/rtf" },
            { ".txt", "text/plain" },
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".xml", "text/xml" },
            { ".zip", "application/zip" },
            { ".css", "text/css" },
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".js", "application/javascript" },
            { ".json", "application/json" },
            { ".swf", "application/x-shockwave-flash" }
        };
    }
}
