/*
 * Main logs stray exceptions, applies global HTTP connection settings and the saved interface
 * language, and then takes one of two paths. With a recognised first argument it hands off to a
 * command-line mode and returns that mode's exit code. Otherwise it starts the GUI behind a named
 * mutex so only one window runs. Background reporting and the version check run while the message
 * loop is active, and reporting gets a bounded wait on exit. The language has to be set before any
 * form is built.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace LiteGet
{
    /// <summary>
    /// 程序入口。
    ///
    ///   双击 BatchDownload.exe，或在命令行运行：
    ///     BatchDownload.exe                启动图形界面
    ///     BatchDownload.exe --get <链接>   下载单个链接并打印诊断（状态 / 类型 / 文件名 / 失败原因）
    ///     BatchDownload.exe --selftest     运行内置自检并写出日志
    ///     BatchDownload.exe --uitest       运行窗口级端到端集成测试
    ///     BatchDownload.exe --clicktest    用真实鼠标点击标题栏按钮，诊断「要点两下」这类问题
    ///     BatchDownload.exe --template p   生成 Excel 清单模板
    ///     BatchDownload.exe --diag         安装诊断报告
    ///
    /// 服务端接入 ——
    ///   BatchDownload.exe --report-once  立刻做一次上报（--force 强制重报）
    ///   BatchDownload.exe --report-status  打印本机上报状态文件，不联网
    ///   BatchDownload.exe --version-check  问一次服务端版本策略并打印结论（不弹窗）
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The first handler catches exceptions escaping any thread, and the second catches
            // those raised on the WinForms message loop; both only record the exception text
            // through SelfTest.Trace.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => SelfTest.Trace("UNHANDLED " + e.ExceptionObject);
            Application.ThreadException += (s, e) => SelfTest.Trace("THREAD EXCEPTION " + e.Exception);
            try
            {
                // 显式声明接受的 TLS 版本，避免部分 .NET Framework 机器默认只启用旧版协议而连不上。
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
            // Each ServicePointManager setting sits in its own try, so a failure in one does not
            // skip the rest. A limit of 64 lets many downloads to the same host run at once
            // instead of queueing behind the small default limit.
            try
            {
                ServicePointManager.DefaultConnectionLimit = 64;
            }
            catch { }
            try
            {
                // With this off, request bodies are sent at once rather than after waiting for the
                // server's interim 100 reply.
                ServicePointManager.Expect100Continue = false;
            }
            catch { }

            // 在创建任何 WinForms 控件之前解析界面语言。
            try { Lang.Set(Lang.Resolve(Settings.Load().Lang)); } catch { }

            // Only args[0] picks the mode and is matched case-insensitively. The full array goes
            // to the handler, which reads its own extra arguments. An unrecognised first argument
            // falls through and opens the GUI.
            if (args != null && args.Length > 0)
            {
                string mode = args[0].ToLowerInvariant();
                if (mode == "--selftest")
                    return SelfTest.Run(args);
                if (mode == "--shot")
                    return SelfTest.Shot(args);
                if (mode == "--shot-live")
                    return SelfTest.ShotLive(args);
                if (mode == "--shot-dialog")
                    return SelfTest.ShotDialog(args);
                if (mode == "--uitest")
                    return SelfTest.UiTest(args);
                if (mode == "--clicktest")
                    return SelfTest.ClickTest(args);
                if (mode == "--get")
                    return SelfTest.GetUrl(args);
                if (mode == "--diag")
                    return SelfTest.Diag();
                if (mode == "--report-once")
                    return Telemetry.RunOnce(args);
                if (mode == "--report-status")
                    return Telemetry.ShowStatus(args);
                if (mode == "--version-check")
                    return VersionCheck.RunOnce(args);
                if (mode == "--template")
                {
                    // With no path given, the template goes to the current working directory under
                    // a default file name.
                    string p = args.Length > 1 ? args[1] : "下载清单模板.xlsx";
                    SheetReader.WriteTemplate(p);
                    Console.WriteLine("template -> " + p);
                    return 0;
                }
                if (mode == "--help" || mode == "-h" || mode == "/?")
                {
                    Console.WriteLine("BatchDownload - " + AppInfo.Tagline);
                    Console.WriteLine("  (无参数)              启动图形界面");
                    Console.WriteLine("  --get <链接>          下载单个链接并打印诊断（状态/类型/文件名/失败原因）");
                    Console.WriteLine("  --selftest            运行内置自检并写出日志");
                    Console.WriteLine("  --uitest              运行窗口级端到端集成测试");
                    Console.WriteLine("  --clicktest           用真实鼠标点击标题栏按钮，诊断「要点两下」这类问题");
                    Console.WriteLine("  --report-once         立刻做一次安装/下载量上报（--force 强制重报，用于联调）");
                    Console.WriteLine("  --report-status       打印本机上报状态文件，不联网");
                    Console.WriteLine("  --version-check       问一次服务端版本策略并打印结论（不弹窗）");
                    Console.WriteLine("  --template <路径>     生成 Excel 清单模板");
                    Console.WriteLine("  https://batchdownload.example");
                    return 0;
                }
            }

            // Both calls must run before any control or message box is created, the
            // duplicate-instance dialog included.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // The mutex is requested with initial ownership. If createdNew is false, another
            // process already holds the name, so this one only shows a notice and exits with 0.
            Mutex instance = new Mutex(true, "BatchDownload.SingleInstance", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show(Lang.T("BatchDownload 已经在运行了。"), "BatchDownload",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            try
            {
                using (var form = new MainForm())
                {
                    // —— 服务端接入：进程内轻量维护，不阻塞界面线程 ——
                    Telemetry.Start();        // 安装 / 下载量上报
                    VersionCheck.Start(form); // 版本策略查询

                    Application.Run(form);
                    // This runs after the main form closes but before the using block disposes it.
                    Telemetry.Stop(1200);     // 最多等 1.2 秒的退出上报，避免卡住关闭
                }
            }
            finally
            {
                try { instance.ReleaseMutex(); }
                catch { /* 异常路径里主动释放 Mutex 可能抛 ApplicationException，吞掉即可 */ }
                // Dispose runs whether or not the release above succeeded, so the handle is always
                // closed.
                instance.Dispose();
            }
            return 0;
        }
    }
}
