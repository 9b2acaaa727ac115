/*
 * Builds a single-window Windows Forms installer that downloads an application package in numbered
 * parts, verifies it and installs it for the current user. The install button starts Run on a
 * background thread. Run fetches a JSON manifest and reads the SHA-256, part count and zip size
 * from it with Pick. It then appends each part to one temporary zip while reporting progress,
 * checks the hash, replaces the install folder with the extracted zip, and creates shortcuts and
 * an uninstall entry. Worker-thread UI updates go through Ui or BeginInvoke, and the working flag
 * blocks a second run until Finish or Fail clears it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JsqdSetup
{
    public class SetupForm : Form
    {
        /// <summary>
        /// Read once at type initialization, and the environment variable wins over the default.
        /// Every manifest and part URL is this string with a file name appended, so it must end
        /// with a slash.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("JSQD_BASE_URL") ?? "https://downloads.example/jsqd/";
        private const string AppName = "极速启动";
        private const string AppVer = "1.0.0";

        private Label lblTitle, lblWhere, lblStatus;
        private ProgressBar bar;
        private Button btnGo, btnClose;
        private CheckBox chkDesk;
        /// <summary>
        /// Set by OnInstall and cleared only by Finish or Fail, all on the UI thread, so clicks
        /// while Run is active are ignored.
        /// </summary>
        private bool working;
        /// <summary>
        /// A per-user folder under LocalApplicationData. Run deletes and recreates it as a whole on
        /// every install.
        /// </summary>
        private string installDir;

        public SetupForm()
        {
            Text = "安装 " + AppName + " " + AppVer;
            ClientSize = new Size(560, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            installDir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

            lblTitle = new Label();
            lblTitle.Text = "安装 " + AppName + " " + AppVer;
            lblTitle.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblTitle.SetBounds(28, 24, 500, 34);
            Controls.Add(lblTitle);

            Label lblDesc = new Label();
            lblDesc.Text = "启动加速 · 开机项管理 · 垃圾清理，全部在本机运行。";
            lblDesc.ForeColor = Color.FromArgb(90, 100, 115);
            lblDesc.SetBounds(30, 62, 500, 22);
            Controls.Add(lblDesc);

            lblWhere = new Label();
            lblWhere.Text = "安装位置：" + installDir;
            lblWhere.ForeColor = Color.FromArgb(90, 100, 115);
            lblWhere.SetBounds(30, 106, 500, 40);
            lblWhere.AutoEllipsis = true;
            Controls.Add(lblWhere);

            chkDesk = new CheckBox();
            chkDesk.Text = "在桌面创建快捷方式";
            chkDesk.Checked = true;
            chkDesk.SetBounds(30, 152, 300, 24);
            Controls.Add(chkDesk);

            bar = new ProgressBar();
            bar.SetBounds(30, 196, 500, 12);
            bar.Style = ProgressBarStyle.Continuous;
            bar.Maximum = 100;
            bar.Value = 0;
            Controls.Add(bar);

            lblStatus = new Label();
            lblStatus.Text = "点「开始安装」即可，约 45 MB，需要联网下载。";
            lblStatus.ForeColor = Color.FromArgb(90, 100, 115);
            lblStatus.SetBounds(30, 216, 500, 22);
            Controls.Add(lblStatus);

            btnGo = new Button();
            btnGo.Text = "开始安装";
            btnGo.SetBounds(326, 262, 106, 34);
            btnGo.FlatStyle = FlatStyle.System;
            btnGo.Click += OnInstall;
            Controls.Add(btnGo);

            btnClose = new Button();
            btnClose.Text = "关闭";
            btnClose.SetBounds(442, 262, 88, 34);
            btnClose.FlatStyle = FlatStyle.System;
            btnClose.Click += (s, e) => { Close(); };
            Controls.Add(btnClose);
        }

        /// <summary>
        /// When called from the worker, this re-posts itself with BeginInvoke, so the worker never
        /// waits on the UI. A negative percent switches the bar to marquee for phases of unknown
        /// length. Values above 100 are clamped because ProgressBar.Value throws outside
        /// Minimum..Maximum.
        /// </summary>
        private void Ui(string text, int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => Ui(text, percent)));
                return;
            }
            lblStatus.Text = text;
            if (percent < 0)
            {
                bar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                bar.Style = ProgressBarStyle.Continuous;
                if (percent > 100) percent = 100;
                bar.Value = percent;
            }
        }

        /// <summary>
        /// Disables the inputs before starting the worker. IsBackground lets the process exit if
        /// the form is closed mid-download instead of waiting for the thread.
        /// </summary>
        private void OnInstall(object sender, EventArgs e)
        {
            if (working) return;
            working = true;
            btnGo.Enabled = false;
            chkDesk.Enabled = false;
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// A minimal value lookup, not a JSON parser. It finds the first case-insensitive
        /// occurrence of the quoted key, skips the colon and whitespace, and returns either the
        /// text up to the next quote or a bare token ending at a comma, brace, newline or space.
        /// Any missing piece yields an empty string. For example, {"parts": 3, "sha256": "AB12"}
        /// gives "3" for parts and "AB12" for sha256.
        /// </summary>
        private static string Pick(string json, string key)
        {
            string k = "\"" + key + "\"";
            int i = json.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i = json.IndexOf(':', i);
            if (i < 0) return "";
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\r' || json[i] == '\n' || json[i] == '\t')) i++;
            if (i >= json.Length) return "";
            if (json[i] == '"')
            {
                int j = json.IndexOf('"', i + 1);
                if (j < 0) return "";
                return json.Substring(i + 1, j - i - 1);
            }
            int end = i;
            while (end < json.Length && ",}\r\n ".IndexOf(json[end]) < 0) end++;
            return json.Substring(i, end - i).Trim();
        }

        private void Run()
        {
            // A random six-hex-character suffix keeps separate runs from sharing a temp folder.
            // The finally block removes the folder whatever the outcome.
            string tmp = Path.Combine(Path.GetTempPath(), "jsqd_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            try
            {
                Directory.CreateDirectory(tmp);

                // Marquee while the manifest downloads, because its size is not known in advance.
                Ui("", -1);
                string manifest;
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("User-Agent", "JsqdSetup/1.0");
                    // The tick-count query string makes each request URL distinct, so a cache does
                    // not hand back an older manifest.
                    manifest = wc.DownloadString(BaseUrl + "jsqd.json?t=" + DateTime.Now.Ticks);
                }
                string sha = Pick(manifest, "sha256");
                // int.Parse and long.Parse throw on an empty or non-numeric value. That exception
                // lands in the catch below and is shown through Fail.
                int parts = int.Parse(Pick(manifest, "parts"));
                long total = long.Parse(Pick(manifest, "zipSize"));

                string zipPath = Path.Combine(tmp, "app.zip");
                using (FileStream outFile = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                {
                    long got = 0;
                    // Parts are fetched from 1 to parts and appended in that order, so the zip is
                    // their byte concatenation.
                    for (int i = 1; i <= parts; i++)
                    {
                        string url = BaseUrl + "jsqd.part" + i;
                        // These are copied per iteration so the progress lambda sees this part's
                        // number and the bytes finished before it.
                        int idx = i;
                        long baseDone = got;
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers.Add("User-Agent", "JsqdSetup/1.0");
                            wc.DownloadProgressChanged += (s, ev) =>
                            {
                                long done = baseDone + ev.BytesReceived;
                                // Progress is cumulative across parts. For example, with total
                                // 45,000,000, earlier parts at 20,000,000 bytes and 2,500,000
                                // received in this one, done is 22,500,000 and percent is 50. A
                                // zero total keeps the bar at 0 instead of dividing by zero.
                                int percent = total > 0 ? (int)(done * 100 / total) : 0;
                                Ui("正在下载（分卷 " + idx + "/" + parts + "）：" +
                                   (done / 1048576.0).ToString("0.0") + " / " +
                                   (total / 1048576.0).ToString("0.0") + " MB", percent);
                            };
                            // The task is awaited synchronously so parts stay sequential. The
                            // async download method is used because WebClient raises
                            // DownloadProgressChanged for async downloads. Each part is held whole
                            // in memory before it is written.
                            byte[] data = wc.DownloadDataTaskAsync(url).GetAwaiter().GetResult();
                            outFile.Write(data, 0, data.Length);
                            got += data.Length;
                        }
                    }
                }

                // Fixed values from 96 to 100 mark the phases after the download, with an empty
                // status text.
                Ui("", 96);
                using (SHA256 sh = SHA256.Create())
                using (FileStream fs = File.OpenRead(zipPath))
                {
                    // The hash is built as uppercase hex and compared case-insensitively with the
                    // trimmed manifest value. A missing sha256 entry counts as a mismatch rather
                    // than skipping the check.
                    byte[] h = sh.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in h) sb.Append(b.ToString("X2"));
                    string got = sb.ToString();
                    if (string.IsNullOrEmpty(sha) || !string.Equals(got, sha.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new Exception("安装包校验失败，请重新下载。");
                }

                Ui("", 97);
                if (Directory.Exists(installDir))
                {
                    // Deletion fails while files in the folder are in use. The original exception
                    // is replaced by a message asking the user to close the app first.
                    try { Directory.Delete(installDir, true); } catch { throw new Exception("旧版本删除失败，请先关闭 极速启动 再重新安装。"); }
                }
                Directory.CreateDirectory(installDir);
                // Extraction goes into a freshly created, empty folder, so it never meets existing
                // files.
                ZipFile.ExtractToDirectory(zipPath, installDir);

                Ui("", 99);
                string exe = Path.Combine(installDir, "极速启动.exe");
                // The executable must sit at the archive root. Otherwise the install stops,
                // leaving the extracted files in place.
                if (!File.Exists(exe)) throw new Exception("安装包里没找到 极速启动.exe。");

                // The desktop shortcut follows the checkbox, while the Start Menu shortcut below
                // is always created.
                if (chkDesk.Checked)
                {
                    string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    MakeLnk(Path.Combine(desk, AppName + ".lnk"), exe, installDir);
                }
                // SpecialFolder.Programs is the per-user Start Menu Programs folder, the same one
                // the uninstall script removes through %APPDATA%.
                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                Directory.CreateDirectory(startMenu);
                MakeLnk(Path.Combine(startMenu, AppName + ".lnk"), exe, installDir);

                // Runs after files and shortcuts exist. Its own failures are swallowed and do not
                // fail the install.
                WriteUninstall(installDir);

                Ui("", 100);
                // Finish and Fail touch controls and show dialogs, so they are marshalled to the
                // UI thread.
                if (this.InvokeRequired)
                    this.BeginInvoke((MethodInvoker)(() => Finish(exe)));
                else Finish(exe);
            }
            catch (Exception ex)
            {
                if (this.InvokeRequired)
                    this.BeginInvoke((MethodInvoker)(() => Fail(ex.Message)));
                else Fail(ex.Message);
            }
            finally
            {
                // Cleanup errors are ignored so they cannot replace the outcome already reported.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// Leaves the button enabled with the finished label while the checkbox stays disabled, so
        /// a further click runs the whole install again. Answering Yes launches the executable and
        /// closes the window, and any launch error is ignored.
        /// </summary>
        private void Finish(string exe)
        {
            working = false;
            btnGo.Text = "完成";
            btnGo.Enabled = true;
            DialogResult r = MessageBox.Show(this, "安装完成，桌面已经有「极速启动」快捷方式。\n\n现在就打开吗？", "安装完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
            {
                try { Process.Start(exe); } catch { }
                Close();
            }
        }

        /// <summary>
        /// Re-enables both inputs so the user can retry, then resets the bar to 0 and shows the
        /// message in the status line and in a dialog.
        /// </summary>
        private void Fail(string msg)
        {
            working = false;
            btnGo.Enabled = true;
            chkDesk.Enabled = true;
            Ui("安装失败：" + msg, 0);
            MessageBox.Show(this, "安装失败：\n" + msg, "安装 " + AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object by late binding. CreateShortcut
        /// returns a shortcut object whose properties are set by reflection, and Save then writes
        /// the file. The icon is index 0 of the target executable. If the COM class cannot be
        /// resolved, Activator throws and Run reports the failure.
        /// </summary>
        private static void MakeLnk(string lnkPath, string target, string workDir)
        {
            Type shell = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
            object wsh = Activator.CreateInstance(shell);
            object sc = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lnkPath });
            Type t = sc.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "极速启动 StartBoost" });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>
        /// Writes a batch uninstaller into the install folder and registers it under the current
        /// user's Uninstall key, which lists it among installed programs. The script ends the
        /// running app, waits a second, and removes the key and both shortcuts. It then changes to
        /// %TEMP% before removing the install folder, since cmd cannot remove its own current
        /// directory. The desktop path is fixed at install time, while the Start Menu path uses
        /// %APPDATA%.
        /// </summary>
        private void WriteUninstall(string dir)
        {
            try
            {
                string cmd = Path.Combine(dir, "卸载.cmd");
                string script =
                    "@echo off\r\n" +
                    "echo 正在卸载 极速启动…\r\n" +
                    "taskkill /f /im 极速启动.exe >nul 2>nul\r\n" +
                    "timeout /t 1 >nul\r\n" +
                    "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\StartBoost\" /f >nul 2>nul\r\n" +
                    "del \"" + Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\极速启动.lnk\" >nul 2>nul\r\n" +
                    "rd /s /q \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\极速启动\" >nul 2>nul\r\n" +
                    "cd /d \"%TEMP%\"\r\n" +
                    "rd /s /q \"" + dir + "\"\r\n" +
                    "echo 已卸载。\r\n" +
                    "pause\r\n";
                // The script uses an ANSI code page rather than UTF-8, since cmd.exe reads batch
                // files in the console code page by default.
                File.WriteAllText(cmd, script, Encoding.GetEncoding(936));

                // CreateSubKey opens the key if it already exists, so a reinstall overwrites its
                // values.
                RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\StartBoost");
                if (k != null)
                {
                    k.SetValue("DisplayName", AppName + " " + AppVer);
                    k.SetValue("DisplayVersion", AppVer);
                    k.SetValue("Publisher", "示例软件工作室");
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("DisplayIcon", Path.Combine(dir, "极速启动.exe"));
                    // Quoting the script path keeps spaces in the profile path from splitting the
                    // command.
                    k.SetValue("UninstallString", "cmd /c \"" + cmd + "\"");
                    // A NoModify value of 1 hides the modify option for this entry in the
                    // installed-programs list.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.Close();
                }
            }
            catch { }
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
