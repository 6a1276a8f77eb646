/*
 * Accepts loopback TCP connections on a background thread and hands each client to a thread-pool
 * worker. The worker reads one JSON-RPC request per line and writes one response line back. Start
 * stores the pump and token and opens the listener, and Stop closes it and the open connections;
 * the accept loop ends when the closed listener throws. On each connection the first request must
 * be session.hello with the stored token. After that every method goes to Dispatcher.Execute
 * through MainThreadPump.Invoke, so commands from all clients are serialized on the UI thread, and
 * every failure becomes an error envelope with a code, detail and state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MstMcp.Config;
using MstMcp.Logging;

namespace MstMcp.Bridge
{
    /// <summary>
    /// Loopback-only TCP server that runs INSIDE the MicroStation process.
    /// Each client speaks newline-delimited JSON-RPC and must open with a
    /// session.hello carrying the per-install token.
    ///
    /// Threading model:
    ///   - Accept + per-client read/write loops run on WORKER THREADS.
    ///   - EVERY command is executed via MainThreadPump.Invoke, i.e. inside
    ///     BeginInvoke onto MicroStation's UI message loop.
    /// </summary>
    public static class BridgeServer
    {
        private static TcpListener s_listener;
        private static Thread s_thread;
        /// <summary>
        /// Volatile because the accept thread polls it while Start and Stop change it under s_lock
        /// on other threads.
        /// </summary>
        private static volatile bool s_running;
        private static readonly object s_lock = new object();
        private static MainThreadPump s_pump;
        /// <summary>
        /// Loaded once per Start, so a changed token takes effect only after Stop and Start.
        /// </summary>
        private static string s_token;
        /// <summary>The connected clients, closed by Stop.</summary>
        private static readonly List<TcpClient> s_clients = new List<TcpClient>();

        public static bool IsRunning { get { return s_running; } }

        public static void Start(MainThreadPump pump)
        {
            // The lock and the running check make a second Start a no-op instead of a second
            // listener on the same port.
            lock (s_lock)
            {
                if (s_running) return;
                s_pump = pump;
                // Generate/load the per-install token before accepting any
                // connection.
                s_token = TokenStore.LoadOrCreate();
                s_listener = new TcpListener(IPAddress.Loopback, AddinConfig.Port);
                s_listener.Start();
                s_running = true;
                s_thread = new Thread(AcceptLoop);
                // A background thread never keeps the host process alive at exit.
                s_thread.IsBackground = true;
                s_thread.Name = "MST-MCP-Bridge";
                s_thread.Start();
                AddinLog.Info("Bridge listening on 127.0.0.1:" + AddinConfig.Port);
            }
        }

        public static void Stop()
        {
            lock (s_lock)
            {
                if (!s_running) return;
                // Cleared before the listener stops, so when AcceptTcpClient then fails the loop
                // sees false and exits instead of retrying.
                s_running = false;
                try { if (s_listener != null) s_listener.Stop(); } catch { }
                s_listener = null;
                // Open connections end too, so no client keeps running commands on a stopped
                // bridge; clients connect again after the next Start.
                foreach (TcpClient client in s_clients) { try { client.Close(); } catch { } }
                s_clients.Clear();
                AddinLog.Info("Bridge stopped");
            }
        }

        private static void AcceptLoop()
        {
            while (s_running)
            {
                TcpClient client = null;
                try
                {
                    // Blocks until a client connects; stopping the listener makes this throw,
                    // which is how the loop ends.
                    client = s_listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // A socket error while still running is treated as transient and accepting
                    // continues.
                    if (!s_running) break;
                    continue;
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    AddinLog.Error("Accept failed: " + ex.Message);
                    continue;
                }

                lock (s_lock)
                {
                    // A client accepted while Stop runs is closed instead of served.
                    if (!s_running) { client.Close(); break; }
                    s_clients.Add(client);
                }
                // Each client runs on a pool thread, so an idle or slow client cannot hold up
                // accepting others.
                ThreadPool.QueueUserWorkItem(delegate(object state) { HandleClient((TcpClient)state); }, client);
            }
        }

        private static void HandleClient(TcpClient client)
        {
            var remote = "unknown";
            try
            {
                remote = client.Client.RemoteEndPoint != null
                    ? client.Client.RemoteEndPoint.ToString() : "unknown";
                // Disables Nagle buffering so each short response line is sent at once.
                client.NoDelay = true;
                // The using chain closes writer, reader, stream and client in reverse order when
                // the loop ends or throws. UTF8Encoding(false) writes no byte-order mark, so the
                // first response line starts with plain JSON.
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    // Without AutoFlush, responses would sit in the writer buffer while the client
                    // waits for them.
                    writer.AutoFlush = true;
                    bool handshaken = false;
                    string line;
                    // ReadLine returns null when the peer closes the connection, which ends this
                    // client's loop.
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;

                        Dictionary<string, object> request;
                        try
                        {
                            request = JsonUtil.DeserializeObject(line);
                        }
                        catch (Exception ex)
                        {
                            // Unparseable input is answered with a null id, and the connection
                            // stays open for the next line.
                            WriteError(writer, null, new McpException("E_PROTOCOL", "invalid JSON: " + ex.Message));
                            continue;
                        }

                        // The id, string or number, is echoed unchanged in the reply; a missing id
                        // is echoed as null.
                        object id;
                        request.TryGetValue("id", out id);
                        var method = JsonUtil.GetString(request, "method", "");
                        var prms = JsonUtil.GetDict(request, "params");

                        if (!handshaken)
                        {
                            // First message MUST be session.hello carrying the
                            // per-install token. A bad token drops the client.
                            if (!"session.hello".Equals(method, StringComparison.Ordinal))
                            {
                                // A request sent before the handshake gets an error but does not
                                // close the connection, so the client can still send session.hello
                                // afterwards.
                                WriteError(writer, id, new McpException("E_NOT_HANDSHAKEN",
                                    "session.hello required first"));
                                continue;
                            }
                            var presented = JsonUtil.GetString(prms, "token", "");
                            // Ordinal comparison, so the token must match exactly, letter case
                            // included.
                            if (!string.Equals(presented, s_token, StringComparison.Ordinal))
                            {
                                AddinLog.Warn("Rejected client with bad token from " + remote);
                                WriteError(writer, id, new McpException("E_TOKEN_INVALID",
                                    "invalid token"));
                                // Leaving the read loop lets the using blocks close the socket.
                                break;   // close the connection
                            }
                            // Set before the hello payload is built, so the session counts as
                            // authenticated even if BuildHello fails or times out.
                            handshaken = true;
                            try
                            {
                                var hello = s_pump.Invoke(delegate { return Dispatcher.BuildHello(); }, AddinConfig.CallTimeoutMs);
                                WriteResult(writer, id, hello);
                            }
                            catch (Exception ex) { WriteError(writer, id, ToMcpException(ex)); }
                            continue;
                        }

                        try
                        {
                            // The handler thread only waits here, and a call that runs longer than
                            // AddinConfig.CallTimeoutMs arrives as TimeoutException.
                            var result = s_pump.Invoke(delegate
                            {
                                return Dispatcher.Execute(method, prms);
                            }, AddinConfig.CallTimeoutMs);
                            WriteResult(writer, id, result);
                        }
                        catch (TimeoutException)
                        {
                            // The state may-have-run tells the agent that the command was queued
                            // and may still complete on the UI thread.
                            WriteError(writer, id, new McpException("E_TIMEOUT_MAY_HAVE_RUN",
                                "command timed out after it may have started; verify state before retrying",
                                null, "may-have-run"));
                        }
                        catch (Exception ex)
                        {
                            WriteError(writer, id, ToMcpException(ex));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures at the connection level, such as a reset during a read or write, end
                // only this client and are logged with its endpoint.
                AddinLog.Error("Client " + remote + " failed: " + ex.Message);
            }
            finally { lock (s_lock) s_clients.Remove(client); }
        }

        private static McpException ToMcpException(Exception ex)
        {
            var mcp = ex as McpException;
            // Other exceptions become E_INTERNAL with state may-have-run, because it is unknown
            // how far the command got.
            return mcp ?? new McpException("E_INTERNAL", ex.Message, null, "may-have-run");
        }

        /// <summary>
        /// The result is serialized exactly as the dispatcher or BuildHello returned it.
        /// </summary>
        private static void WriteResult(StreamWriter writer, object id, object result)
        {
            var envelope = new Dictionary<string, object>();
            envelope["jsonrpc"] = "2.0";
            envelope["id"] = id;
            envelope["result"] = result;
            writer.WriteLine(JsonUtil.Serialize(envelope));
        }

        private static void WriteError(StreamWriter writer, object id, McpException ex)
        {
            var data = new Dictionary<string, object>();
            data["code"] = ex.Code;
            data["detail"] = ex.Detail;
            data["state"] = ex.State;

            var errObj = new Dictionary<string, object>();
            // -32000 lies in JSON-RPC's range reserved for server errors; the specific MCP code
            // travels in message and data.code.
            errObj["code"] = -32000;
            errObj["message"] = ex.Code + ": " + ex.Message;
            errObj["data"] = data;

            var envelope = new Dictionary<string, object>();
            envelope["jsonrpc"] = "2.0";
            envelope["id"] = id;
            envelope["error"] = errObj;
            writer.WriteLine(JsonUtil.Serialize(envelope));
        }
    }
}
