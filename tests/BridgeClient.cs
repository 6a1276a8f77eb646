/*
 * A small client of the bridge: one JSON-RPC request a line, one response a line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace MstMcp.Tests
{
    /// <summary>
    /// Owns one TCP connection to the bridge; requests and replies alternate strictly, so each call
    /// blocks until its own reply line has been read.
    /// </summary>
    public sealed class BridgeClient : IDisposable
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large replies deserialise instead of
        /// exceeding the serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer s_json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly TcpClient m_tcp;
        private readonly StreamReader m_reader;
        private readonly StreamWriter m_writer;
        /// <summary>
        /// Last request id; Call pre-increments it, so the first request carries "1" and each later
        /// one a new value, sent as a string.
        /// </summary>
        private int m_id;

        public BridgeClient(int port)
        {
            // Connects to the loopback address; the 90000 ms receive timeout ends a read after 90
            // seconds instead of blocking the test run when no reply comes.
            m_tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 90000 };
            // Reader and writer share the one network stream; UTF8Encoding(false) keeps the writer
            // from emitting a byte-order mark ahead of the first request line.
            m_reader = new StreamReader(m_tcp.GetStream(), new UTF8Encoding(false));
            // AutoFlush sends each request on WriteLine; without it the line would stay buffered
            // and the following ReadLine would wait for a reply that never comes.
            m_writer = new StreamWriter(m_tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>Sends a raw line and reads the response line; null when the bridge closed the connection.</summary>
        public Dictionary<string, object> SendLine(string line)
        {
            m_writer.WriteLine(line);
            string response = m_reader.ReadLine();
            return response == null ? null : (Dictionary<string, object>)s_json.DeserializeObject(response);
        }

        public Dictionary<string, object> Call(string method, object parameters)
        {
            // Null parameters become an empty object, so params is serialised as {} rather than
            // null.
            return SendLine(s_json.Serialize(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", (++m_id).ToString() }, { "method", method }, { "params", parameters ?? new object() } }));
        }

        /// <summary>The JSON-RPC result of a call that must succeed.</summary>
        public Dictionary<string, object> Result(string method, object parameters = null)
        {
            Dictionary<string, object> response = Call(method, parameters);
            // Fails the test, with the whole response in the message, when the bridge answered
            // with an error instead of a result.
            Assert.True(response.ContainsKey("result"), method + " failed: " + s_json.Serialize(response));
            return (Dictionary<string, object>)response["result"];
        }

        /// <summary>The payload of a service's Envelope.Ok reply.</summary>
        public Dictionary<string, object> Ok(string method, object parameters = null)
        {
            // Two levels of result: the JSON-RPC result is the service envelope, and its own
            // result field holds the payload the tests inspect.
            return (Dictionary<string, object>)Result(method, parameters)["result"];
        }

        /// <summary>The MCP error code of a call that must fail.</summary>
        public string Error(string method, object parameters = null)
        {
            Dictionary<string, object> response = Call(method, parameters);
            Assert.True(response.ContainsKey("error"), method + " should fail: " + s_json.Serialize(response));
            // The code is read from error.data; the casts fail if the error arrives without that
            // shape.
            return (string)((Dictionary<string, object>)((Dictionary<string, object>)response["error"])["data"])["code"];
        }

        /// <summary>A fresh design from the default seed, as the active file.</summary>
        public string NewDesign(string folder, string name)
        {
            string path = Path.Combine(folder, name + ".dgn");
            // The path is built here and returned as is, not read from the reply.
            Ok("file.new", new { path, confirm = true });
            return path;
        }

        /// <summary>Creates one element (or solid, with kind) and returns its id.</summary>
        public string Create(object parameters, string method = "element.create")
        {
            // The id is the first entry of the reply's created list.
            return FirstId(Ok(method, parameters));
        }

        public double[][] BBox(string elementId)
        {
            return Box(Ok("element.get", new { elementId })["bbox"]);
        }

        public static string Json(object value) { return s_json.Serialize(value); }

        public static double[] Numbers(object value)
        {
            return ((IEnumerable)value).Cast<object>().Select(Convert.ToDouble).ToArray();
        }

        /// <summary>A [[x,y,z],[x,y,z]] box.</summary>
        public static double[][] Box(object value)
        {
            return ((IEnumerable)value).Cast<object>().Select(Numbers).ToArray();
        }

        /// <summary>The box from its low and high corners, x0, y0, z0, x1, y1, z1.</summary>
        public static double[][] BoxOf(params double[] v)
        {
            // Needs at least six values; fewer throw IndexOutOfRangeException and any past the
            // sixth are ignored.
            return new[] { new[] { v[0], v[1], v[2] }, new[] { v[3], v[4], v[5] } };
        }

        public static void AssertNumbers(double[] expected, object actual, double tolerance = 1e-6)
        {
            double[] numbers = Numbers(actual);
            // A length mismatch fails at once; otherwise every pair must lie within tolerance,
            // 1e-6 by default, which absorbs rounding in unit conversions.
            Assert.True(expected.Length == numbers.Length && expected.Zip(numbers, (e, a) => Math.Abs(e - a) <= tolerance).All(x => x),
                "expected " + Json(expected) + " but got " + Json(numbers));
        }

        public static void AssertBox(double[][] expected, object actual, double tolerance = 1e-6)
        {
            double[][] box = Box(actual);
            // Compares exactly two corners of three coordinates; extra entries in either box are
            // not checked.
            for (int c = 0; c < 2; c++)
                for (int i = 0; i < 3; i++)
                    Assert.True(Math.Abs(expected[c][i] - box[c][i]) <= tolerance, "expected " + Json(expected) + " but got " + Json(box));
        }

        public static string FirstId(Dictionary<string, object> result, string key = "created")
        {
            // Ids are converted to strings because the reply may carry them as numbers; an empty
            // list makes First throw.
            return Convert.ToString(((IEnumerable)result[key]).Cast<object>().First());
        }

        public void Dispose()
        {
            // Closing the client closes its network stream, which the reader and writer both wrap.
            m_tcp.Close();
        }
    }
}
