using System;
using System.Globalization;
using System.Text;

namespace Outfitter.Study
{
    /// <summary>
    /// The study log's plain line format: "time subject kind key=value ...", the time the first word of every line.
    /// A value with a space, a quote or an equals sign is quoted, and a line break in it is written as \n, so a
    /// line stays one line and splits back into its pairs.
    /// </summary>
    internal static class LogText
    {
        internal static string Pair(string key, string value) => key + "=" + Quoted(value ?? string.Empty);

        internal static string Pair(string key, int value) => key + "=" + value.ToString(CultureInfo.InvariantCulture);

        internal static string Pair(string key, long value) => key + "=" + value.ToString(CultureInfo.InvariantCulture);

        internal static string Pair(string key, bool value) => key + "=" + (value ? "yes" : "no");

        internal static string Pair(string key, float value) => key + "=" + Number(value);

        /// <summary>A place in the world, to a tenth of a meter.</summary>
        internal static string Point(float x, float y, float z)
            => x.ToString("0.0", CultureInfo.InvariantCulture) + "," + y.ToString("0.0", CultureInfo.InvariantCulture) + ","
               + z.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>A number to two places at most; "-" for one that isn't a number.</summary>
        internal static string Number(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? "-" : value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>The folder of one world's log: "yyyy-MM-dd_HH-mm-ss_world", the world's name cut to what a folder's name may hold.</summary>
        internal static string Folder(DateTime start, string world)
        {
            StringBuilder name = new StringBuilder();
            foreach (char c in world ?? string.Empty)
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') name.Append(c);
                else if (c == ' ' && name.Length > 0 && name[name.Length - 1] != '_') name.Append('_');
            string place = name.ToString().Trim('_');
            if (place.Length > 40) place = place.Substring(0, 40);
            return start.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + (place.Length > 0 ? place : "world");
        }

        /// <summary>One line: its time (with no space in it), what it is about, what kind of line, and its pairs.</summary>
        internal static string Line(DateTime at, string subject, string kind, string pairs)
            => at.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + subject + " " + kind
               + (string.IsNullOrEmpty(pairs) ? string.Empty : " " + pairs);

        private static string Quoted(string value)
        {
            bool plain = value.Length > 0;
            foreach (char c in value)
                if (char.IsWhiteSpace(c) || c == '"' || c == '=' || c == '\\') { plain = false; break; }
            if (plain) return value;
            StringBuilder text = new StringBuilder("\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default: text.Append(c); break;
                }
            }
            return text.Append('"').ToString();
        }
    }
}
