/*
 * Each test breaks the download in one way, runs a full install through Installer.Run and returns
 * the status label as it stood once the error box was answered. FailedStatus also asserts that
 * 开始安装 and the desktop box are enabled again, so every failure path is checked for retry.
 */
using System.IO;
using System.Windows.Forms;
using JsqdStubs;
using Xunit;

namespace JsqdSetup.Tests
{
    // Job "install fails and can be retried": each error path of Run ends in 安装失败 with 开始安装 and the desktop box enabled.
    public class FailureTests
    {
        /// <summary>
        /// The values are captured in the check callback, which Run calls after the error box has
        /// been answered and before it closes the form.
        /// </summary>
        private static string FailedStatus(DownloadServer server)
        {
            SetupForm form = Installer.NewForm();
            string status = null;
            bool goEnabled = false, deskEnabled = false;
            // A using block on a null server disposes nothing, which NoServer_Fails relies on;
            // otherwise the server is stopped only after the run has ended.
            using (server)
                Installer.Run(form, "btnGo", DialogResult.OK, () =>
                {
                    status = Installer.Get<Label>(form, "lblStatus").Text;
                    goEnabled = Installer.Get<Button>(form, "btnGo").Enabled;
                    deskEnabled = Installer.Get<CheckBox>(form, "chkDesk").Enabled;
                });
            Assert.True(goEnabled && deskEnabled, "开始安装 and the desktop box are enabled again");
            return status;
        }

        [Fact]
        public void AlteredPart_FailsTheCheck()
        {
            DownloadServer server = Installer.Serve(true);
            string part = Path.Combine(server.Dir, "jsqd.part2");
            byte[] data = File.ReadAllBytes(part);
            // Flipping the bits of one byte in the second part leaves the part count and sizes
            // unchanged, so only the SHA-256 written to jsqd.json no longer matches the joined
            // parts.
            data[0] ^= 0xFF;
            File.WriteAllBytes(part, data);

            Assert.Equal("安装失败：安装包校验失败，请重新下载。", FailedStatus(server));
        }

        [Fact]
        public void PackageWithoutExe_Fails()
        {
            Assert.Equal("安装失败：安装包里没找到 极速启动.exe。", FailedStatus(Installer.Serve(false)));
        }

        [Fact]
        public void NoServer_Fails()
        {
            // With no server listening on Installer.Port the download itself fails, and only the
            // fixed prefix of the message is checked.
            Assert.StartsWith("安装失败：", FailedStatus(null));
        }
    }
}
