using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core;

namespace Tests
{
    /// <summary>
    /// Starts the web stand-in (stubs/WebStandIn: the stores, the maker's server and the sign-in) on
    /// a free port for the tests of a class and sends every fetch through it: ContentFetcher's proxy
    /// for the datasources, the default proxy for the exchange-rate feed, cover downloads and the
    /// maker's server.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly Process _process;
        private readonly int _deadPort;

        public int Port { get; private set; }

        public StandInFixture()
        {
            Port = FreePort();
            _deadPort = FreePort();

            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SoundHound.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            var exe = Path.Combine(root, "stubs", "WebStandIn", "bin", "Debug", "net48", "WebStandIn.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on"))
            {
            }
            // Its log of requests is read and dropped, so that it never waits on a full pipe.
            new Thread(() => _process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            UseProxy(Port);
        }

        /// <summary>
        /// Points every fetch at a proxy on this port of the loopback address.
        /// </summary>
        public static void UseProxy(int port)
        {
            var proxy = new WebProxy("http://127.0.0.1:" + port);
            ContentFetcher.SetProxy(proxy);
            WebRequest.DefaultWebProxy = proxy;
        }

        /// <summary>
        /// Sends the requests that go through the system's proxy (the maker's server among them)
        /// to the stand-in, or to a port where nothing listens.
        /// </summary>
        public void Reachable(bool reachable)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + (reachable ? Port : _deadPort));
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
