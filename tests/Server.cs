using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MosswartMassacre.Tests
{
    /// <summary>Runs the companion server stand-in (stubs/server) on a free 127.0.0.1 port.</summary>
    internal sealed class Server : IDisposable
    {
        private readonly Process _node;
        private readonly List<JObject> _received = new List<JObject>();

        public Server(string updates = null, string metas = null, int port = 0)
        {
            // Port 0 lets the system pick a free port, which is read and released for node to use.
            // A nonzero port, as when a test restarts a server, binds that exact port.
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Four levels up from the test output folder to reach stubs/server/server.js.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "server", "server.js"));
            string args = $"\"{script}\" --port {Port}" + (updates != null ? $" --updates \"{updates}\"" : "") + (metas != null ? $" --metas \"{metas}\"" : "");
            _node = Process.Start(new ProcessStartInfo("node", args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // Each output line is parsed as one JSON object, so the script must print one message
            // per line.
            _node.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_received) _received.Add(JObject.Parse(e.Data)); };
            _node.BeginOutputReadLine();
            string ready = _node.StandardError.ReadLine();
            if (ready == null || !ready.Contains("127.0.0.1")) throw new InvalidOperationException("server did not start: " + ready);
        }

        public int Port { get; }

        /// <summary>Settings that point every address of the plug-in at this server.</summary>
        public string SettingsJson(string extra = "") =>
            $"{{\"WebSocketUrl\":\"ws://127.0.0.1:{Port}/websocket/\",\"UpdateUrl\":\"http://127.0.0.1:{Port}/updates/\",\"MetasUrl\":\"http://127.0.0.1:{Port}/metas/\"{extra}}}";

        public List<JObject> Received { get { lock (_received) return _received.ToList(); } }

        public IEnumerable<JObject> OfType(string type) => Received.Where(m => (string)m["type"] == type);

        public void Send(string line)
        {
            _node.StandardInput.WriteLine(line);
            // Flushed so the line reaches the script at once, not when the buffer fills.
            _node.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored.
            try { _node.Kill(); } catch (InvalidOperationException) { }
            _node.Dispose();
        }
    }
}
