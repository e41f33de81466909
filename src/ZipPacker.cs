/*
 * Packs existing files into one new zip in the target folder, named with a fixed prefix made
 * unique by Names.Unique, and reports how many were added. Empty or missing paths are skipped.
 * Entry names are sanitized and de-duplicated, ignoring case. A zip that ends up empty is deleted,
 * and the caller gets an empty string instead of a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LiteGet
{
    /// <summary>
    /// 下载结束后把本次任务打成一个 zip。
    /// 只打已经拿到、确实存在的文件。
    /// </summary>
    internal static class ZipPacker
    {
        // 固定前缀，下载目录里搜这个名字就能看出是本程序生成的
        public const string DefaultName = "home.example_zipfile";

        /// <summary>
        /// 把 files 里已存在的文件打进 dir 下的 zip，返回生成的 zip 绝对路径；
        /// 没有可打的文件返回空串。
        /// </summary>
        public static string Pack(string dir, List<string> files, out int count)
        {
            Directory.CreateDirectory(dir);
            var path = Names.Unique(dir, DefaultName + ".zip");
            // Case-insensitive, so names that differ only by case count as duplicates.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            count = 0;
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var f in files)
                {
                    // Skipped paths are not counted.
                    if (string.IsNullOrEmpty(f) || !File.Exists(f)) continue;
                    var entry = EntryName(Path.GetFileName(f), used);
                    zip.CreateEntryFromFile(f, entry, CompressionLevel.Optimal);
                    count++;
                }
            }
            // The archive is already closed by the using block, so the file can be deleted.
            if (count == 0)
            {
                // 一个能拿到的文件都没有：删掉空 zip，绝不弄出空的「下载包」
                try { File.Delete(path); } catch { }
                return string.Empty;
            }
            return path;
        }

        private static string EntryName(string name, HashSet<string> used)
        {
            var n = Names.Sanitize(name);
            // A name that sanitizes to nothing becomes "file".
            if (n.Length == 0) n = "file";
            // 同批去重：同名文件在 zip 里不能出现两次，否则解压工具会互相覆盖
            if (used.Add(n)) return n;
            // Example: a second "report.pdf" becomes "report (1).pdf", and a third becomes "report
            // (2).pdf".
            var ext = Path.GetExtension(n);
            var stem = Path.GetFileNameWithoutExtension(n);
            for (int i = 1; i < 10000; i++)
            {
                var cand = stem + " (" + i + ")" + ext;
                if (used.Add(cand)) return cand;
            }
            return n;
        }
    }
}
