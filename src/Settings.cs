/*
 * Holds user preferences with built-in defaults and round-trips them through a flat key=value file
 * in the per-user application data folder. Load starts from the defaults and overlays each
 * recognized line that passes its range check, so unknown keys, non-numbers and out-of-range
 * values leave the default in place. Any read error ends the overlay silently and returns what was
 * applied so far. Save writes all seven keys back as UTF-8 without a BOM.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LiteGet
{
    /// <summary>
    /// 用户设置：%AppData%\BatchDownload\settings.ini，一行一个 key=value。
    /// 文件缺失或损坏时用默认值。
    /// </summary>
    internal sealed class Settings
    {
        // "" = 跟随系统
        public string Lang = string.Empty;
        public int Concurrency = 3;
        public int Retry = 2;
        public int TimeoutSec = 30;
        public string SaveDir = DefaultSaveDir();
        // 0 保留原文件名 / 1 序号_文件名 / 2 只用序号 / 3 随机命名
        public int Naming;
        public bool Pack;

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchDownload"); }
        }

        public static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        private static string DefaultSaveDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines that start with '=', since neither
                    // has a key.
                    if (eq <= 0) continue;
                    // Only the first '=' splits the line, so a value such as a path may itself
                    // contain '='.
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    int n;
                    bool isNum = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                    switch (k)
                    {
                        case "lang": s.Lang = v; break;
                        case "concurrency": if (isNum && n > 0) s.Concurrency = n; break;
                        case "retry": if (isNum && n >= 0) s.Retry = n; break;
                        case "timeout": if (isNum && n > 0) s.TimeoutSec = n; break;
                        case "savedir": if (v.Length > 0) s.SaveDir = v; break;
                        case "naming": if (isNum && n >= 0 && n <= 3) s.Naming = n; break;
                        // Any value other than exactly "1", including "true", reads as false.
                        case "pack": s.Pack = v == "1"; break;
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            // The folder may not exist on first save, and WriteAllLines throws without it.
            Directory.CreateDirectory(Dir);
            var lines = new List<string>
            {
                "lang=" + Lang,
                "concurrency=" + Concurrency.ToString(CultureInfo.InvariantCulture),
                "retry=" + Retry.ToString(CultureInfo.InvariantCulture),
                "timeout=" + TimeoutSec.ToString(CultureInfo.InvariantCulture),
                "savedir=" + SaveDir,
                "naming=" + Naming.ToString(CultureInfo.InvariantCulture),
                "pack=" + (Pack ? "1" : "0"),
            };
            File.WriteAllLines(FilePath, lines.ToArray(), new UTF8Encoding(false));
        }
    }
}
