/*
 * Starts the stand-in host with the add-in as stubs/host/start does: the add-in's build output is
 * the host folder (this test project's output holds the same layout), the host executable is the
 * copy of the mono binary there, and the loader is CadHost.exe. Each host gets its own port through
 * MST_MCP_PORT; key-ins go to its standard input and its standard output is collected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MstMcp.Config;

namespace MstMcp.Tests
{
    public sealed class HostProcess : IDisposable
    {
        private readonly Process m_process;
        private readonly List<string> m_output = new List<string>();

        public int Port { get; private set; }
        public string Folder { get; private set; }

        public HostProcess() : this(null) { }

        /// <summary>A host on the design file (default test.dgn in a new folder) with extra environment settings.</summary>
        internal HostProcess(string design, params string[] settings)
        {
            // The add-in's own token store, so that parallel hosts find one token already there.
            Token = TokenStore.LoadOrCreate();
            Folder = Path.Combine(Path.GetTempPath(), "mst-mcp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // CodeBase, not Location: the runner may run a shadow copy of this assembly.
            string bin = Path.GetDirectoryName(new Uri(typeof(HostProcess).Assembly.CodeBase).LocalPath);
            var start = new ProcessStartInfo(Path.Combine(bin, "cadhost"),
                "\"" + Path.Combine(bin, "CadHost.exe") + "\" \"" + (design ?? Path.Combine(Folder, "test.dgn")) + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            start.EnvironmentVariables["MST_MCP_PORT"] = Port.ToString();
            foreach (string setting in settings)
                start.EnvironmentVariables[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
            m_process = Process.Start(start);
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_output) m_output.Add(e.Data); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_output) m_output.Add(e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
            WaitForOutput("host: add-in loaded");
            if (!WaitUntil(() => CanConnect(), 30000)) throw new InvalidOperationException("bridge did not open:\n" + Output);
        }

        public string Token { get; private set; }

        public string Output { get { lock (m_output) return string.Join("\n", m_output); } }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>The first output line after the current ones that contains the text.</summary>
        public string WaitForOutput(string text, int timeoutMs = 30000)
        {
            string found = null;
            if (!WaitUntil(() => { lock (m_output) found = m_output.FirstOrDefault(l => l.Contains(text)); return found != null; }, timeoutMs))
                throw new TimeoutException("no output line with '" + text + "':\n" + Output);
            lock (m_output) m_output.Remove(found);
            return found;
        }

        public void Keyin(string line)
        {
            m_process.StandardInput.WriteLine(line);
            m_process.StandardInput.Flush();
        }

        public bool CanConnect()
        {
            try
            {
                using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Port); return true; }
            }
            catch (SocketException) { return false; }
        }

        public BridgeClient Connect(bool hello = true)
        {
            var client = new BridgeClient(Port);
            if (hello) client.Result("session.hello", new { token = Token });
            return client;
        }

        /// <summary>A connected client whose active file is a fresh design of that name.</summary>
        public BridgeClient Design(string name)
        {
            BridgeClient client = Connect();
            client.NewDesign(Folder, name);
            return client;
        }

        public void Dispose()
        {
            try
            {
                Keyin("EXIT");
                if (!m_process.WaitForExit(15000)) m_process.Kill();
            }
            catch (Exception)
            {
            }
            m_process.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
