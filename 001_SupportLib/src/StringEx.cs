using System;
using System.Security.Cryptography;
using System.IO;
using System.Drawing.Imaging;
using MongoDB.Bson;

namespace SupportLib
{
    public static class StringEx
    {
        /// <summary>
        /// Truncates text to less than the maximum length (but never greater).  If the maximum length
        /// is reached "..." is added to the end of the text.
        /// </summary>
        /// <param name="text">the input string to truncate</param>
        /// <param name="maxLength">the max length the truncated string can be</param>
        /// <returns>the truncated string or input string if already shorter than max</returns>
        public static string TruncateEx(this string text, int maxLength)
        {
            var result = text;

            // No need to truncate if maximum length is not set
            if (maxLength <= 0)
                return result;

            // Max length ends up being less than 0 so can't finish
            int finalLength = maxLength - "...".Length;
            // Max lengths of 1 to 3 leave no room beside the ellipsis, so the text comes back
            // untouched even if it is longer.
            if (finalLength <= 0)
                return result;

            // No need to truncate as is less than max
            if (text == null || text.Length <= maxLength)
                return result;

            // Example: 15 chars with maxLength 10 keep 7 chars, then "..." makes 10; trimming can
            // only make it shorter.
            result = text.Substring(0, finalLength);

            // Trim end so we don't end up with part of a trailing '...'
            result = result.TrimEnd();

            // Finish with an ellipsis
            result += "...";

            return result;
        }

        /// Get MimeType from extension, default to application/unknown if not found
		public static string GetMimeType(this string path)
		{

			if (string.IsNullOrEmpty(path))
				return "application/unknown";

			// MimeMap is looked up with a lowercase key that has a leading dot, so ".PNG" is found
			// as ".png".
			var ext = Path.GetExtension(path).ToLower();

			// Since the data is dynamic, the extension may not include a "." so include one if necessary
			if (!ext.StartsWith("."))
				ext = "." + ext;

			string mime;

			if (Globals.MimeMap.TryGetValue(ext, out mime))
				return mime;

			return "application/unknown";
		}

        public static object ToDynamic(this global::MongoDB.Bson.BsonDocument doc)
        {
            // Strict mode writes Bson-only types as plain JSON objects such as {"$oid": ...},
            // which JToken.Parse can read.
            var settings = new global::MongoDB.Bson.IO.JsonWriterSettings { OutputMode = global::MongoDB.Bson.IO.JsonOutputMode.Strict };
            var obj = Newtonsoft.Json.Linq.JToken.Parse(doc.ToJson(settings));
            return obj;
        }

       
        /// <summary>
        /// Returns the first day for a given date
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime FirstDayOfMonth(this DateTime value)
        {
            // Drops the time of day; the result's Kind is Unspecified whatever the input's was.
            return new DateTime(value.Year, value.Month, 1);
        }
    }
}
