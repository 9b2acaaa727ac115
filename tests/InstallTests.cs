/*
 * Runs the installer end to end against a local three-part DownloadServer and checks what it
 * leaves on disk, on the desktop, in the Start menu and in the current user's registry. The tests
 * share these fixed paths under the user's profile and run one after another, since Installer
 * turns off xUnit parallelism. The answer given to the completion box decides the ending: No
 * leaves the form open for Run to close, and Yes must close it by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using JsqdStubs;
using Microsoft.Win32;
using Xunit;

namespace JsqdSetup.Tests
{
    public class InstallTests
    {
        private static readonly string Exe = Path.Combine(Installer.InstallDir, "极速启动.exe");
        /// <summary>
        /// These .lnk files are the plain-text files that the WScript stub writes, which is why the
        /// tests read them with File.ReadAllLines and look for a TargetPath= line.
        /// </summary>
        private static readonly string DeskLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "极速启动.lnk");
        private static readonly string StartLnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "极速启动", "极速启动.lnk");

        [Fact]
        public void Install_MakesFilesShortcutsUninstallerAndRegistryEntry()
        {
            SetupForm form = Installer.NewForm();
            List<string> statuses = new List<string>();
            Label status = Installer.Get<Label>(form, "lblStatus");
            // TextChanged records every status the form shows, so the download progress can still
            // be checked after the run.
            status.TextChanged += (s, e) => statuses.Add(status.Text);
            string go = null;
            List<string> titles;
            using (DownloadServer server = Installer.Serve(true))
                titles = Installer.Run(form, "btnGo", DialogResult.No, () => go = Installer.Get<Button>(form, "btnGo").Text);

            Assert.Equal(new[] { "安装完成" }, titles);
            Assert.Equal("完成", go);
            // The progress text must count parts out of 3, matching the parts argument that
            // Installer.Serve passes to DownloadServer.
            Assert.Contains(statuses, t => t.StartsWith("正在下载（分卷") && t.Contains("/3）") && t.EndsWith(" MB"));
            Assert.Equal("program", File.ReadAllText(Exe));
            // 300000 is the size of the zero-filled blob.bin that Installer.Serve packs, so this
            // shows that the nested data folder survives zipping, splitting, joining and
            // extraction.
            Assert.Equal(300000, new FileInfo(Path.Combine(Installer.InstallDir, "data", "blob.bin")).Length);
            Assert.Contains("TargetPath=" + Exe, File.ReadAllLines(DeskLnk));
            Assert.Contains("TargetPath=" + Exe, File.ReadAllLines(StartLnk));
            string cmd = Path.Combine(Installer.InstallDir, "卸载.cmd");
            // The uninstall script is read as code page 936, so the Chinese install path in the rd
            // command must round-trip through that encoding.
            Assert.Contains("rd /s /q \"" + Installer.InstallDir + "\"", File.ReadAllText(cmd, Encoding.GetEncoding(936)));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\StartBoost"))
            {
                Assert.Equal("极速启动 1.0.0", k.GetValue("DisplayName"));
                Assert.Equal(Installer.InstallDir, k.GetValue("InstallLocation"));
                Assert.Contains(cmd, (string)k.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void Install_WithDesktopBoxUnticked_MakesNoDesktopShortcut()
        {
            // A shortcut left by an earlier test is deleted first, so its absence afterwards shows
            // that this run did not create one.
            File.Delete(DeskLnk);
            SetupForm form = Installer.NewForm();
            Installer.Get<CheckBox>(form, "chkDesk").Checked = false;
            List<string> titles;
            using (DownloadServer server = Installer.Serve(true))
                titles = Installer.Run(form, "btnGo", DialogResult.No, null);

            Assert.Equal(new[] { "安装完成" }, titles);
            Assert.False(File.Exists(DeskLnk));
        }

        [Fact]
        public void StartInstalledProgram_YesClosesTheInstaller()
        {
            SetupForm form = Installer.NewForm();
            bool closedByCheck = false;
            List<string> titles;
            using (DownloadServer server = Installer.Serve(true))
                titles = Installer.Run(form, "btnGo", DialogResult.Yes, () => closedByCheck = true);

            Assert.Equal(new[] { "安装完成" }, titles);
            Assert.False(closedByCheck);
        }
    }
}
