/*
 * Checks the bridge's handshake and protocol errors, the session calls and the MST_MCP key-ins
 * against one host shared by the class. Most tests connect with the stored token; handshake tests
 * pass false to Connect and send session.hello themselves, and SendLine sends raw text to reach
 * cases the typed helpers do not. The stop/start test leaves the shared bridge reopened for later
 * tests, and the EXIT test starts its own host so the shared one stays up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MstMcp.Tests
{
    /// <summary>The handshake, the session calls and the MST_MCP key-ins.</summary>
    public sealed class SessionTests : IClassFixture<HostProcess>
    {
        private readonly HostProcess m_host;
        public SessionTests(HostProcess host) { m_host = host; }

        [Fact]
        public void HelloWithStoredTokenAnswersProtocolAndSession()
        {
            using (var client = m_host.Connect(false))
            {
                Dictionary<string, object> hello = client.Result("session.hello", new { token = m_host.Token });
                Assert.Equal(1, hello["protocolVersion"]);
                var session = (Dictionary<string, object>)hello["session"];
                Assert.EndsWith("test.dgn", (string)session["file"]);
                Assert.Equal("Default", session["model"]);
                Assert.Equal(true, session["is3d"]);
            }
        }

        [Fact]
        public void PingAnswersPong()
        {
            using (var client = m_host.Connect())
            {
                Assert.Equal(true, client.Ok("session.ping")["pong"]);
                // A raw request with a numeric id gets that id echoed back as a number.
                Assert.Equal(7, client.SendLine("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"session.ping\"}")["id"]);
            }
        }

        [Fact]
        public void InfoReportsActiveFileAndUnits()
        {
            using (var client = m_host.Connect())
            {
                Dictionary<string, object> info = client.Ok("session.info");
                Assert.Equal("Default", info["model"]);
                Assert.Equal("mm", info["units"]);
                Assert.Equal(10000, Convert.ToDouble(info["uorPerMeter"]));
            }
        }

        [Fact]
        public void CapabilitiesListHoldsProbedKeys()
        {
            using (var client = m_host.Connect())
            {
                List<string> keys = ((IEnumerable)client.Result("capabilities.list")["result"]).Cast<string>().ToList();
                Assert.Contains("element.create", keys);
                Assert.Contains("solid.extrusion", keys);
                Assert.Contains("part.parametricCell", keys);
                Assert.Contains("level.create", keys);
            }
        }

        [Fact]
        public void StopAndStartKeyinsCloseAndReopenTheBridge()
        {
            using (var connected = m_host.Connect())
            {
                m_host.Keyin("MST_MCP STOP");
                // STOP closes the listener, so new connects fail; the key-in after it shows that
                // matching ignores case and extra spaces.
                Assert.True(HostProcess.WaitUntil(() => !m_host.CanConnect(), 10000), "bridge still open after STOP");
                m_host.Keyin("mst_mcp   start");
                Assert.True(HostProcess.WaitUntil(m_host.CanConnect, 10000), "bridge not reopened after START");
                // The connection opened before STOP does not survive it: SendLine yields null
                // instead of a reply.
                Assert.Null(connected.SendLine("{\"id\":\"9\",\"method\":\"session.ping\"}"));
            }
            using (var client = m_host.Connect())
                Assert.Equal(true, client.Ok("health.check")["bridgeRunning"]);
        }

        [Fact]
        public void StatusKeyinShowsVersionAndBridgeState()
        {
            m_host.Keyin("MST_MCP STATUS");
            // WaitForOutput also removes the matched line, so a later STATUS on this host waits
            // for a fresh dialog line.
            string dialog = m_host.WaitForOutput("host: dialog [MST-MCP]");
            Assert.Contains("MST-MCP 1.2.0", dialog);
            Assert.Contains("running on 127.0.0.1:" + m_host.Port, dialog);
        }

        [Fact]
        public void ExitUnloadsTheAddinAndClosesTheBridge()
        {
            // A host of its own, since EXIT ends the process; its Dispose catches any failure from
            // sending EXIT again.
            using (var host = new HostProcess(null))
            {
                host.Keyin("EXIT");
                host.WaitForOutput("host: add-in unloaded");
                Assert.False(host.CanConnect());
            }
        }

        [Fact]
        public void WrongTokenIsRefusedAndClosesTheConnection()
        {
            using (var client = m_host.Connect(false))
            {
                // A wrong token makes the server close the connection after the error, so the
                // following ping gets no reply.
                Assert.Equal("E_TOKEN_INVALID", client.Error("session.hello", new { token = "not-the-token" }));
                Assert.Null(client.SendLine("{\"id\":\"2\",\"method\":\"session.ping\"}"));
            }
        }

        [Fact]
        public void CallBeforeHelloIsRefusedAndHelloStillWorks()
        {
            using (var client = m_host.Connect(false))
            {
                // Unlike a wrong token, a call before hello leaves the connection open, so hello
                // can follow on it.
                Assert.Equal("E_NOT_HANDSHAKEN", client.Error("session.ping"));
                Assert.Equal(1, client.Result("session.hello", new { token = m_host.Token })["protocolVersion"]);
                Assert.Equal(true, client.Ok("session.ping")["pong"]);
            }
        }

        [Fact]
        public void UnparseableLineGetsProtocolError()
        {
            using (var client = m_host.Connect())
            {
                // The error reply carries a null id because none could be read, and the same
                // connection keeps working afterwards.
                Dictionary<string, object> response = client.SendLine("{not json");
                Assert.Null(response["id"]);
                Assert.Contains("E_PROTOCOL", (string)((Dictionary<string, object>)response["error"])["message"]);
                Assert.Equal(true, client.Ok("session.ping")["pong"]);
            }
        }

        [Fact]
        public void UnknownMethodIsNotImplemented()
        {
            using (var client = m_host.Connect())
                Assert.Equal("E_NOT_IMPLEMENTED", client.Error("session.nonexistent"));
        }
    }
}
