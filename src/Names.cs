/*
 * Formats byte counts, transfer speeds and remaining times for display, and turns arbitrary text
 * into Windows-acceptable file names and free paths on disk. FmtSpeed builds on FmtSize, and
 * FmtTime leaves its wording to Lang.F. Sanitize may return an empty string, so a caller needs its
 * own fallback name before handing the result to Unique, which probes the disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LiteGet
{
    /// <summary>文件名与数字的显示格式。</summary>
    internal static class Names
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        // 512 B / 1.5 MB
        public static string FmtSize(long bytes)
        {
            // Negative counts are clamped, so -5 prints as "0 B".
            if (bytes < 1024) return Math.Max(0, bytes) + " B";
            double v = bytes;
            int u = 0;
            // Divides until the value drops below 1024 or TB is reached: 1536 becomes 1.5 with u =
            // 1 ("KB"). Anything past TB stays in TB, however large.
            while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
            // At 100 or more the decimal is dropped, so 153.6 shows as "154 KB". The invariant
            // culture keeps the separator a dot whatever the system locale is.
            return v.ToString(v >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + Units[u];
        }

        // "" at 0 or below, else e.g. "1.2 MB/s"
        public static string FmtSpeed(double bytesPerSecond)
        {
            // The negated comparison also sends NaN to the empty result, because NaN > 0 is false.
            if (!(bytesPerSecond > 0)) return string.Empty;
            return FmtSize((long)bytesPerSecond) + "/s";
        }

        public static string FmtTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return string.Empty;
            // Rounds up, so 0.2 s shows as 1 second. 3725 s falls into the hour branch as 1 hour 2
            // minutes, and the leftover seconds are dropped.
            long s = (long)Math.Ceiling(seconds);
            if (s < 60) return Lang.F("{0} 秒", s);
            if (s < 3600) return Lang.F("{0} 分 {1} 秒", s / 60, s % 60);
            return Lang.F("{0} 小时 {1} 分", s / 3600, s % 3600 / 60);
        }

        // Windows 不允许出现在文件名里的字符，以及结尾的点和空格；可能返回空串
        public static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Control characters below 32 are dropped along with the reserved punctuation.
                if (c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0) continue;
                sb.Append(c);
            }
            // Worked example: "a<b>:c?. " loses <, >, : and ? to give "abc. ". Trim gives "abc.",
            // and TrimEnd then strips the final dot to give "abc".
            return sb.ToString().Trim().TrimEnd('.', ' ');
        }

        /// <summary>dir 里还没有文件用过的名字的完整路径：a.txt → a (1).txt → a (2).txt。</summary>
        public static string Unique(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            // Checks for directories too, so a folder with the same name also counts as taken.
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            // The loop has no upper bound; it ends at the first free "stem (i)ext", so a.txt
            // becomes "a (1).txt", then "a (2).txt".
            for (int i = 1; ; i++)
            {
                path = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!File.Exists(path) && !Directory.Exists(path)) return path;
            }
        }
    }
}
