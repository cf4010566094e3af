/*
 * Test helpers: a config reset, location of the repository root and unique temporary folders, plus
 * two local HTTP servers. BackendServer runs the backend as a mono child process on a free
 * loopback port and returns only after it reports it is listening. ImageServer answers every
 * request with one PNG and records the Cookie header it received. Both servers are IDisposable and
 * are meant to be used in using blocks, so the process or listener ends with the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DordaNo.Tests
{
    /// <summary>
    /// A fresh config for each test: both config files are removed (the test command points HOME
    /// and XDG_DATA_HOME at a temporary folder), then the default config is loaded and adjusted.
    /// </summary>
    public static class TestEnv
    {
        /// <summary>
        /// Load runs only after both files are deleted, so it returns defaults and no state from an
        /// earlier test. Save runs only when adjust is given, so code that later calls
        /// ConfigStore.Load sees the adjusted values.
        /// </summary>
        public static AppConfig FreshConfig(Action<AppConfig> adjust = null)
        {
            foreach (string p in new[] { ConfigStore.AppLocalDataFile, ConfigStore.ConfigFilePath })
            {
                if (File.Exists(p)) File.Delete(p);
            }
            AppConfig cfg = ConfigStore.Load();
            if (adjust != null)
            {
                adjust(cfg);
                ConfigStore.Save(cfg);
            }
            return cfg;
        }

        /// <summary>
        /// Walks up from the test binary folder to the first folder that contains "stubs"; it
        /// yields null if no folder up to the root has one.
        /// </summary>
        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call makes a new
            // folder; nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "dordano_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The backend stand-in (stubs/Backend) started on a free port of this machine.
    /// </summary>
    public sealed class BackendServer : IDisposable
    {
        private readonly Process _proc;
        public int Port { get; private set; }
        /// <summary>
        /// Holds every output line the backend prints after its listening line; writers lock it, so
        /// readers should lock it too.
        /// </summary>
        public readonly System.Text.StringBuilder Log = new System.Text.StringBuilder();
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        public string ApiUrl { get { return BaseUrl + "/exec"; } }

        public BackendServer(string catalogFile = null)
        {
            // Binding to port 0 lets the OS choose a free port, which is released again so the
            // backend can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(TestEnv.RepoRoot, "stubs", "Backend", "bin", "Release", "net48", "Backend.exe");
            // The path points at the Release net48 build of the backend; the port and the optional
            // catalog file are passed as arguments, each path quoted.
            _proc = Process.Start(new ProcessStartInfo
            {
                FileName = "mono",
                Arguments = "\"" + exe + "\" " + Port + (catalogFile != null ? " \"" + catalogFile + "\"" : ""),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            });
            string line;
            // Blocks until a line containing "listening" appears, or until output ends if the
            // process exits first.
            while ((line = _proc.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
            // Keeps draining standard output so the child never blocks on a full pipe; as a
            // background thread it does not keep the test run alive.
            new System.Threading.Thread(() => { string l; while ((l = _proc.StandardOutput.ReadLine()) != null) { lock (Log) Log.AppendLine(l); } }) { IsBackground = true }.Start();
        }

        /// <summary>Points the config at this server: production API URL and the worker URL.</summary>
        public void Apply(AppConfig cfg, bool withWorker)
        {
            cfg.ApiEnvironment = "production";
            cfg.ProductionApiUrl = ApiUrl;
            // An empty worker URL is what withWorker false means to the code under test.
            cfg.CloudflareWorkerUrl = withWorker ? BaseUrl : "";
        }

        public void Dispose()
        {
            // Errors from Kill are ignored, for example when the process exits between the
            // HasExited check and Kill.
            try { if (!_proc.HasExited) _proc.Kill(); } catch { }
            _proc.Dispose();
        }
    }
}

namespace DordaNo.Tests
{
    /// <summary>Serves one image over HTTP on this machine, as a web page's image link would.</summary>
    public sealed class ImageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; private set; }
        /// <summary>The Cookie header of the last request.</summary>
        public string LastCookie { get; private set; }

        public ImageServer(byte[] png)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The listener prefix is the server root, so a request for any path gets the same
            // image; Url just names one path on it.
            Url = "http://127.0.0.1:" + port + "/gambar.png";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            // Serves requests one at a time on a background thread. LastCookie is null when a
            // request sends no Cookie header.
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx = _listener.GetContext();
                        LastCookie = ctx.Request.Headers["Cookie"];
                        ctx.Response.ContentType = "image/png";
                        ctx.Response.OutputStream.Write(png, 0, png.Length);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch { }
        }
    }
}
