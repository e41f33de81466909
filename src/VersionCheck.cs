/*
 * Fetches the server's version policy once per run and decides whether this build must upgrade; if
 * it must, shows UpdateDialog on the UI thread and shuts the app down. Start runs the fetch on a
 * thread-pool task after a delay. TryFetch turns the JSON reply into a VersionPolicy and
 * re-derives UpgradeRequired through ShouldPrompt and Compare. ShowOnUi moves to the owner form's
 * thread with BeginInvoke. Two static flags, set with Interlocked, allow one check and one dialog
 * per process. RunOnce runs the same fetch from the command line and reports through console
 * output and exit codes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 服务端版本策略。服务端语义：
    ///   current &lt; min_version → upgrade_required=true → 弹窗并引导下载（强制升级）
    ///   current ≥ min_version → upgrade_required=false → 不打扰
    /// </summary>
    internal sealed class VersionPolicy
    {
        /// <summary>
        /// After TryFetch this is true when the server flag is true or the current version is below
        /// Minimum.
        /// </summary>
        public bool UpgradeRequired;
        public string Current = string.Empty;
        public string Latest = string.Empty;
        public string Minimum = string.Empty;
        public string DownloadUrl = string.Empty;
        public string Message = string.Empty;
    }

    internal static class VersionCheck
    {
        /// <summary>
        /// 0/1 flags switched once with Interlocked.CompareExchange; _started guards the fetch and
        /// _shown guards the dialog.
        /// </summary>
        private static int _started;
        private static int _shown;

        /// <summary>
        /// 版本比较统一入口：按数字段逐段比较，缺的段补零。
        /// </summary>
        public static int Compare(string a, string b)
        {
            var va = Parse(a);
            var vb = Parse(b);
            // Shorter versions are padded with zeros: "1.2" vs "1.2.0" returns 0, and "1.10" vs
            // "1.9" returns 1 because 10 > 9.
            int n = Math.Max(va.Length, vb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < va.Length ? va[i] : 0;
                int y = i < vb.Length ? vb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        // 1.2.8 / 1.1.0 / v0.2.0，后缀忽略
        private static int[] Parse(string version)
        {
            var parts = new List<int>();
            if (!string.IsNullOrEmpty(version))
            {
                var s = version.Trim();
                // 只剥一层 v 前缀，不做任意词法清洗
                if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s.Substring(1);
                // Example: "v1.2.8-beta" loses its "v", splits into 1, 2, 8 and "beta", and stops
                // at "beta", giving [1,2,8].
                foreach (var seg in s.Split('.', '-', '_', '+', ' ', ',', '/'))
                {
                    var digits = string.Empty;
                    // Only a segment's leading digits count, so "8rc1" gives 8.
                    foreach (var c in seg) if (c >= '0' && c <= '9') digits += c; else break;
                    // Parsing stops at the first segment without a leading digit, so "1.x.3" gives
                    // [1].
                    if (digits.Length == 0) break;
                    int v;
                    // A digit run too large for int becomes int.MaxValue, which ranks above any
                    // parsed value.
                    parts.Add(int.TryParse(digits, out v) ? v : int.MaxValue);
                }
            }
            // Null, empty or non-numeric input becomes [0], so it compares equal to "0".
            if (parts.Count == 0) parts.Add(0);
            return parts.ToArray();
        }

        /// <summary>
        /// 仅在低于最低支持版本时提示（服务端已把 upgrade_required 算成这个语义）。
        /// </summary>
        public static bool ShouldPrompt(VersionPolicy p, string currentVersion)
        {
            if (p == null) return false;
            if (p.UpgradeRequired) return true;
            // With no minimum and no server flag there is nothing to compare against, so there is
            // no prompt.
            if (string.IsNullOrEmpty(p.Minimum)) return false;
            // 兜底：服务端没下发 upgrade_required 时按最低版本自己判
            return Compare(currentVersion, p.Minimum) < 0;
        }

        /// <summary>
        /// 提示文案里展示、按钮打开的下载页；空则落到默认地址。
        /// </summary>
        public static string TargetUrl(VersionPolicy p)
        {
            if (p != null && !string.IsNullOrEmpty(p.DownloadUrl)) return p.DownloadUrl;
            return "https://home.example";
        }

        /// <summary>
        /// 单次 GET /app/version?name=BatchDownload&amp;version=...
        /// </summary>
        public static bool TryFetch(string currentVersion, out VersionPolicy policy, out string message)
        {
            policy = null;
            message = string.Empty;
            try
            {
                var query = "name=" + Uri.EscapeDataString("BatchDownload")
                          + "&version=" + Uri.EscapeDataString(currentVersion ?? string.Empty);
                Dictionary<string, object> obj;
                if (!Telemetry.TryGetJson(Telemetry.Config.VersionPath, query, out obj, out message)) return false;
                // A reply without "ok" counts as success.
                if (!Json.GetBool(obj, "ok", true))
                {
                    message = Json.GetString(obj, "error", "服务端拒绝");
                    return false;
                }
                var p = new VersionPolicy();
                p.Current = currentVersion ?? string.Empty;
                p.Latest = Json.GetString(obj, "latest_version", string.Empty);
                p.Minimum = Json.GetString(obj, "min_version", string.Empty);
                p.DownloadUrl = Json.GetString(obj, "download_url", string.Empty);
                p.Message = Json.GetString(obj, "message", string.Empty);
                p.UpgradeRequired = Json.GetBool(obj, "upgrade_required", false);
                // 服务端算出 upgrade_required=true 时照搬；这里再按 min 兜底校验一次
                p.UpgradeRequired = ShouldPrompt(p, p.Current);
                policy = p;
                message = "ok";
                return true;
            }
            catch (Exception ex)
            {
                message = Telemetry.Describe(ex);
                return false;
            }
        }

        /// <summary>
        /// 应用启动后静默检查一次。失败/超时/服务端未部署全部静默；
        /// 只有「服务端明确要求升级」才弹窗。
        /// </summary>
        public static void Start(Form owner)
        {
            try
            {
                if (!Telemetry.VersionCheckAllowed)
                {
                    Telemetry.Log("版本检查未启用，跳过");
                    return;
                }
                // Only the first caller proceeds; later calls return even if that first check
                // failed.
                if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
                // 500 ms is added to the configured startup delay.
                var delay = Telemetry.Config.StartupDelayMs + 500;
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        if (delay > 0) await System.Threading.Tasks.Task.Delay(delay).ConfigureAwait(false);
                        VersionPolicy policy; string msg;
                        if (!TryFetch(AppInfo.Number, out policy, out msg))
                        {
                            Telemetry.Log("版本检查失败（已忽略）：" + msg);
                            return;
                        }
                        Telemetry.Log("版本检查：当前 " + policy.Current
                            + " · 最低支持 " + policy.Minimum + " · 最新 " + policy.Latest
                            + " -> " + (policy.UpgradeRequired ? "需要升级" : "无需升级"));
                        if (!policy.UpgradeRequired) return;
                        if (Interlocked.CompareExchange(ref _shown, 1, 0) != 0) return;
                        ShowOnUi(owner, policy);
                    }
                    catch (Exception ex) { Telemetry.Log("版本检查异常（已忽略）：" + Telemetry.Describe(ex)); }
                });
            }
            catch (Exception exOuter) { Telemetry.Log("启动版本检查失败（已忽略）：" + Telemetry.Describe(exOuter)); }
        }

        private static void ShowOnUi(Form owner, VersionPolicy policy)
        {
            try
            {
                // Without a live handle the dialog is skipped; _shown is already 1, so there is no
                // retry this run.
                if (owner == null || owner.IsDisposed || !owner.IsHandleCreated) return;
                // This runs on a task thread, and WinForms controls must be used on the thread
                // that owns them, hence BeginInvoke.
                owner.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        Telemetry.Log("已弹出升级提示：当前 " + policy.Current + " → 最低支持 " + policy.Minimum
                                      + "，引导到 " + TargetUrl(policy));
                        bool exitRequested;
                        // The dialog is disposed before ExitApp runs.
                        using (var dlg = new UpdateDialog(policy))
                        {
                            dlg.ShowDialog(owner);
                            exitRequested = dlg.ExitRequested;
                        }
                        Telemetry.Log(exitRequested
                            ? "升级提示已关闭：用户选择退出（未升级，按服务端策略禁用）"
                            : "升级提示已关闭：未记录到退出意图");
                        if (exitRequested) ExitApp(owner);
                    }
                    catch (Exception ex) { Telemetry.Log("显示升级提示失败（已忽略）：" + Telemetry.Describe(ex)); }
                }));
            }
            catch (Exception exOuter) { Telemetry.Log("投递升级提示失败（已忽略）：" + Telemetry.Describe(exOuter)); }
        }

        /// <summary>
        /// 退出当前进程：先关主窗体，再 Application.Exit 兜底。
        /// </summary>
        private static void ExitApp(Form owner)
        {
            // Each step has its own try, so Application.Exit still runs if Close throws.
            try { if (owner != null && !owner.IsDisposed) owner.Close(); } catch { }
            try { Application.Exit(); } catch { }
        }

        /// <summary>
        /// 自检入口：`--versioncheck [--url …] [--json]`
        /// </summary>
        public static int RunOnce(string[] args)
        {
            try
            {
                string url = null;
                bool asJson = false;
                // Starts at 1 because args[0] is the switch itself; "--url" consumes the argument
                // after it.
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
                    else if (args[i] == "--json") asJson = true;
                }
                if (!string.IsNullOrEmpty(url)) Environment.SetEnvironmentVariable("BATCHDOWNLOAD_REPORT_URL", url);
                // --url 覆盖要立即生效：配置带内存缓存，设环境变量后必须清缓存再读
                Telemetry.ResetConfigCache();
                Console.WriteLine("配置文件 : " + Telemetry.ConfigSource);
                Console.WriteLine("校验地址 : " + Telemetry.Endpoint + Telemetry.Config.VersionPath);
                Console.WriteLine("当前版本 : " + AppInfo.Number);
                Console.WriteLine("状态文件 : " + Telemetry.StatePath);
                // 版本检查关闭时不发任何 HTTP 请求
                if (!Telemetry.VersionCheckAllowed)
                {
                    Console.WriteLine("结果     : 版本检查已关闭（checkVersion=false / enabled=false / BATCHDOWNLOAD_NO_VERSION_CHECK=1）");
                    return 3;
                }
                VersionPolicy p; string msg;
                if (!TryFetch(AppInfo.Number, out p, out msg))
                {
                    Console.WriteLine("结果     : 抓取失败 - " + msg);
                    return 1;
                }
                Console.WriteLine("最低支持 : " + (p.Minimum.Length == 0 ? "(未设置)" : p.Minimum));
                Console.WriteLine("最新版本 : " + (p.Latest.Length == 0 ? "(未设置)" : p.Latest));
                Console.WriteLine("下载地址 : " + TargetUrl(p));
                if (p.Message.Length > 0) Console.WriteLine("提示文案 : " + p.Message);
                Console.WriteLine("结果     : " + (p.UpgradeRequired ? "需要升级（会弹窗）" : "无需升级"));
                if (asJson)
                {
                    Console.WriteLine("比较     : " + (AppInfo.Number + " vs " + p.Minimum + " = " + Compare(AppInfo.Number, p.Minimum)));
                }
                Console.Out.Flush();
                // 2 = 确实需要升级（脚本可判定）；0 = 无需升级；1 = 失败；3 = 已关闭
                return p.UpgradeRequired ? 2 : 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("结果     : 异常 " + Telemetry.Describe(ex));
                return 1;
            }
        }
    }
}
