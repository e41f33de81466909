using System;
using System.Collections.Generic;
using System.Threading;

namespace LiteGet
{
    /// <summary>命令行的诊断与自检模式。</summary>
    internal static class SelfTest
    {
        /// <summary>
        /// --get &lt;链接&gt;：用保存的设置，经下载引擎把一个链接下到当前文件夹，并打印
        /// 状态 / 类型 / 文件名 / 大小 / 失败原因。0 成功，1 失败，2 没给链接。
        /// </summary>
        public static int GetUrl(string[] args)
        {
            if (args == null || args.Length < 2 || args[1].Trim().Length == 0)
            {
                Console.WriteLine("用法: BatchDownload.exe --get <链接>");
                return 2;
            }
            var task = new DownloadTask(args[1].Trim(), string.Empty) { Index = 1 };
            var dl = new Downloader(Settings.Load(), Environment.CurrentDirectory);
            dl.Start(new List<DownloadTask> { task });
            dl.Wait(Timeout.Infinite);
            Console.WriteLine("状态: " + Or(dl.LastStatus));
            Console.WriteLine("类型: " + Or(dl.LastType));
            Console.WriteLine("文件名: " + Or(task.FilePath));
            Console.WriteLine("大小: " + Names.FmtSize(task.Received) + " (" + task.Received + " 字节)");
            Console.WriteLine("失败原因: " + Or(task.Error));
            return task.State == DlState.Done ? 0 : 1;
        }

        private static string Or(string s)
        {
            return string.IsNullOrEmpty(s) ? "-" : s;
        }
    }
}
