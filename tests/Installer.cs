using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using JsqdStubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JsqdSetup.Tests
{
    // Runs SetupForm as Program.Main does, with a WinForms Timer in the user's place.
    static class Installer
    {
        public static readonly int Port = FreePort();
        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Programs", "极速启动");

        static Installer()
        {
            Environment.SetEnvironmentVariable("JSQD_BASE_URL", "http://127.0.0.1:" + Port + "/jsqd/");
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A download server on Port for a program folder of two files, 极速启动.exe among them if withExe.
        public static DownloadServer Serve(bool withExe)
        {
            string dir = Path.Combine(Path.GetTempPath(), "jsqd_app_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllText(Path.Combine(dir, withExe ? "极速启动.exe" : "other.exe"), "program");
            File.WriteAllBytes(Path.Combine(dir, "data", "blob.bin"), new byte[300000]);
            try { return new DownloadServer(dir, Port, 3); }
            finally { Directory.Delete(dir, true); }
        }

        // Forms come from here, so that JSQD_BASE_URL is set before SetupForm reads it.
        public static SetupForm NewForm()
        {
            return new SetupForm();
        }

        public static T Get<T>(SetupForm form, string field)
        {
            return (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Clicks `button`, answers each message box with `answer`, then calls `check` and closes the
        // form if it is still open. Returns the titles of the message boxes answered.
        public static List<string> Run(SetupForm form, string button, DialogResult answer, Action check)
        {
            List<string> titles = new List<string>();
            Stopwatch clock = Stopwatch.StartNew();
            bool clicked = false, timedOut = false;
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += (s, e) =>
                {
                    if (!clicked)
                    {
                        clicked = true;
                        Get<Button>(form, button).PerformClick();
                        return;
                    }
                    foreach (Form box in Application.OpenForms)
                    {
                        if (box == form) continue;
                        if (box.DialogResult == DialogResult.None)
                        {
                            titles.Add(box.Text);
                            box.DialogResult = answer;
                        }
                        return;
                    }
                    if (titles.Count > 0 || clock.Elapsed.TotalSeconds > 60)
                    {
                        timedOut = titles.Count == 0;
                        timer.Stop();
                        if (check != null) check();
                        form.Close();
                    }
                };
                timer.Start();
                Application.Run(form);
            }
            Assert.False(timedOut, "the installer did not finish within 60 s");
            return titles;
        }
    }
}
