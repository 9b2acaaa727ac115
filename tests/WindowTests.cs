/*
 * Reads the title, the install-location label and the desktop box in Shown, as the window first
 * appears, then clicks btnClose; Run's timeout assert fails if the form does not close within 60
 * seconds.
 */
using System.Windows.Forms;
using Xunit;

namespace JsqdSetup.Tests
{
    public class WindowTests
    {
        [Fact]
        public void OpensWithTitlePlaceAndDesktopBox_AndCloseEndsTheRun()
        {
            SetupForm form = Installer.NewForm();
            string title = null, where = null;
            bool desk = false;
            form.Shown += (s, e) =>
            {
                title = form.Text;
                where = Installer.Get<Label>(form, "lblWhere").Text;
                desk = Installer.Get<CheckBox>(form, "chkDesk").Checked;
            };

            Installer.Run(form, "btnClose", DialogResult.None, null);

            Assert.Equal("安装 极速启动 1.0.0", title);
            Assert.Equal("安装位置：" + Installer.InstallDir, where);
            Assert.True(desk);
        }
    }
}
