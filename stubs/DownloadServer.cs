// Stand-in for the download server that SetupForm.Run reads from. It zips a program folder
// (UTF-8 names), splits the zip into jsqd.part1..N, writes jsqd.json with the zip's SHA-256,
// part count and size, and serves those files at http://127.0.0.1:<port>/jsqd/ (404 for anything else).
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JsqdStubs
{
    public class DownloadServer : IDisposable
    {
        public readonly string Dir;
        private readonly HttpListener listener = new HttpListener();

        public DownloadServer(string appDir, int port, int parts)
        {
            Dir = Path.Combine(Path.GetTempPath(), "jsqd_server_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            string zip = Path.Combine(Dir, "jsqd.zip");
            ZipFile.CreateFromDirectory(appDir, zip, CompressionLevel.Optimal, false, Encoding.UTF8);
            byte[] data = File.ReadAllBytes(zip);
            File.Delete(zip);
            int size = (data.Length + parts - 1) / parts;
            for (int i = 0; i < parts; i++)
            {
                int from = Math.Min(i * size, data.Length);
                byte[] part = new byte[Math.Min(size, data.Length - from)];
                Array.Copy(data, from, part, 0, part.Length);
                File.WriteAllBytes(Path.Combine(Dir, "jsqd.part" + (i + 1)), part);
            }
            string sha;
            using (SHA256 sh = SHA256.Create())
                sha = BitConverter.ToString(sh.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(Dir, "jsqd.json"),
                "{ \"sha256\": \"" + sha + "\", \"parts\": " + parts + ", \"zipSize\": " + data.Length + " }");

            listener.Prefixes.Add("http://127.0.0.1:" + port + "/jsqd/");
            listener.Start();
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                string file = Path.Combine(Dir, Path.GetFileName(ctx.Request.Url.AbsolutePath));
                if (ctx.Request.Url.AbsolutePath.StartsWith("/jsqd/jsqd.") && File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
            try { Directory.Delete(Dir, true); } catch { }
        }

        static void Main(string[] args)
        {
            new DownloadServer(args[0], int.Parse(args[1]), int.Parse(args[2]));
            Console.WriteLine("Serving " + args[0] + " at http://127.0.0.1:" + args[1] + "/jsqd/; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
