/*
 * Drives the custom WinForms controls: TaskListView painting to a bitmap for every download state
 * and for an empty list, its right-click row menu inside a shown form, and SettingsDialog's
 * language switch. The private menu and the protected mouse handler are reached through
 * reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LiteGet.Tests
{
    public class WidgetTests
    {
        [Fact]
        public void TaskListPaintsEveryState()
        {
            using (var list = new TaskListView { Width = 640, Height = 400 })
            using (var bmp = new Bitmap(640, 400))
            {
                // One task per DlState value, with Total set only for Running so painting sees
                // both a known and an unknown size; painting again after Clear covers the empty
                // list.
                foreach (DlState st in Enum.GetValues(typeof(DlState)))
                    list.Items.Add(new DownloadTask("http://127.0.0.1/" + st, "") { State = st, Received = 10, Total = st == DlState.Running ? 100 : 0, Speed = 2000, Attempt = 2 });
                list.DrawToBitmap(bmp, new Rectangle(0, 0, 640, 400));
                list.Items.Clear();
                list.DrawToBitmap(bmp, new Rectangle(0, 0, 640, 400));
            }
        }

        [Fact]
        public void RowMenuWithoutASavePathKeepsCopyLinkAndDisablesCopyPath()
        {
            using (var form = new Form { Width = 700, Height = 450 })
            using (var list = new TaskListView { Width = 640, Height = 400 })
            {
                form.Controls.Add(list);
                form.Show();
                list.Items.Add(new DownloadTask("http://127.0.0.1/a.bin", "") { State = DlState.Failed });
                // OnMouseDown is protected, so reflection calls it with a right click at (100, 50)
                // to open the row menu held in the private _menu field.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 100, 50, 0) });
                var menu = (ContextMenuStrip)typeof(TaskListView).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
                // Items are matched by their localised text, so these keys must be the ones
                // TaskListView passes to Lang.T.
                Func<string, bool> enabled = key => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == Lang.T(key)).Enabled;
                Assert.True(enabled("复制下载链接"));
                // The task has an empty save path, so the path entries are disabled while copying
                // the link stays available.
                Assert.False(enabled("复制保存路径"));
                Assert.False(enabled("打开所在文件夹"));
                menu.Close();
            }
        }

        [Fact]
        public void SettingsDialogSwitchesAndSavesTheLanguage()
        {
            TestEnv.Init();
            var set = new Settings();
            // The finally block deletes the settings file and resets the language to en, so later
            // tests start from the defaults.
            try
            {
                using (var dlg = new SettingsDialog(set, false))
                {
                    dlg.Show();
                    dlg.UiSetTab(1);
                    Assert.True(dlg.UiLanguageVisible);
                    dlg.UiSelectLanguage(3);   // 繁體中文
                    // Picking a language applies it at once and saves it to the settings file, as
                    // Settings.Load shows, without the dialog being confirmed.
                    Assert.Equal("zh-Hant", Lang.Code);
                    Assert.Equal("zh-Hant", Settings.Load().Lang);
                    Assert.Equal("繁體中文", dlg.UiLanguageText);
                    // the General tab's pickers follow the switch too
                    Assert.Equal("并发 " + Lang.T("3 个") + " · 重试 " + Lang.T("2 次") + " · 超时 " + Lang.T("30 秒"), dlg.UiGeneralText);
                    dlg.Close();
                }
            }
            finally { Lang.Set("en"); File.Delete(Settings.FilePath); }
        }
    }
}
