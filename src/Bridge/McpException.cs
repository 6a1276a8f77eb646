/*
 * Carries a machine-readable error code, a detail dictionary and a state text alongside the
 * message. The shorter constructors pass a null detail and "completed". The full constructor
 * replaces a null detail with an empty dictionary and a null state with "completed", so neither is
 * ever null.
 */
using System;
using System.Collections.Generic;

namespace MstMcp.Bridge
{
    public sealed class McpException : Exception
    {
        public string Code { get; private set; }
        public Dictionary<string, object> Detail { get; private set; }
        public string State { get; private set; }

        public McpException(string code, string message) : this(code, message, null, "completed")
        {
        }

        public McpException(string code, string message, Dictionary<string, object> detail) : this(code, message, detail, "completed")
        {
        }

        public McpException(string code, string message, Dictionary<string, object> detail, string state) : base(message)
        {
            Code = code;
            Detail = detail ?? new Dictionary<string, object>();
            State = state ?? "completed";
        }
    }
}
