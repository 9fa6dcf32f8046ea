using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Natural-sort comparer for conversation threads keyed on normalised
    /// subject.  Embedded digit runs are compared numerically, so
    /// "RE:100 proposal" sorts AFTER "RE:13 proposal" rather than between
    /// "RE:1" and "RE:2".
    ///
    /// Also strips leading "RE:" / "Fwd:" / "Fw:" prefixes before tokenising
    /// so two messages in the same conversation (one with RE:, one without)
    /// group adjacently instead of being pushed apart by the prefix.
    /// </summary>
    public sealed class NaturalSortComparer : IComparer<string>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly NaturalSortComparer Instance = new NaturalSortComparer();

        /// <summary>
        /// "fwd?" matches both "fw" and "fwd". The separate "fw" alternative matches nothing more.
        /// </summary>
        private static readonly Regex PrefixRx = new Regex(
            @"^(re|fwd?|fw)\s*:\s*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex TokenRx = new Regex(
            @"(\d+)|(\D+)",
            RegexOptions.Compiled);

        public int Compare(string? x, string? y)
        {
            // Null is treated as empty. Empty has no tokens, so it sorts before any non-empty
            // subject.
            x = StripPrefixes(x ?? string.Empty);
            y = StripPrefixes(y ?? string.Empty);

            var xt = TokenRx.Matches(x);
            var yt = TokenRx.Matches(y);
            int n  = Math.Min(xt.Count, yt.Count);

            for (int i = 0; i < n; i++)
            {
                string a = xt[i].Value;
                string b = yt[i].Value;

                int c;
                // Numbers compare by value. A digit run too long for a long, or a digit token
                // paired with a text token, falls back to a case-insensitive ordinal comparison.
                if (long.TryParse(a, out long an) && long.TryParse(b, out long bn))
                    c = an.CompareTo(bn);
                else
                    c = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);

                if (c != 0) return c;
            }
            // When all shared tokens are equal, the subject with fewer tokens comes first, so
            // "Report" sorts before "Report 2".
            return xt.Count.CompareTo(yt.Count);
        }

        private static string StripPrefixes(string s)
        {
            string prev;
            do
            {
                prev = s;
                // Repeats until nothing changes, so "RE: Fwd: re:budget" reduces to "budget".
                s = PrefixRx.Replace(s, string.Empty).TrimStart();
            }
            while (s != prev);
            return s;
        }
    }

    /// <summary>
    /// Remembers the directory the user last chose as their export output
    /// so that later exports can offer it as the default.
    /// </summary>
    internal static class OutputPathStore
    {
        /// <summary>
        /// The file sits in the user's roaming application-data folder.
        /// </summary>
        private static readonly string FilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MboxToPDF",
            "last_output_path.txt");

        public static string Load()
        {
            // A missing or unreadable file yields an empty string.
            try { return System.IO.File.Exists(FilePath)
                       ? System.IO.File.ReadAllText(FilePath).Trim()
                       : string.Empty; }
            catch { return string.Empty; }
        }

        public static void Save(string path)
        {
            // A blank path is ignored and the stored value is kept.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // The folder is created on the first save.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                System.IO.File.WriteAllText(FilePath, path.Trim());
            }
            catch { /* non-critical */ }
        }

        public static void Clear()
        {
            try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); }
            catch { }
        }
    }
}
