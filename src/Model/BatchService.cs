/*
 * Runs a list of calls in order through Dispatcher.Execute, inside the one main-thread call of the
 * batch request. Each call yields its result or its error code and message; a nested batch is
 * refused as an error of that call. With stopOnError (the default) the calls after the first
 * failure are skipped. Each inner call bumps the state version itself.
 */
using System.Collections.Generic;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class BatchService
    {
        public static Dictionary<string, object> Execute(Dictionary<string, object> p)
        {
            List<object> calls = JsonUtil.GetList(p, "calls");
            if (calls.Count == 0)
                throw new McpException("E_INVALID_ARGUMENT", "calls is required");
            bool stopOnError = JsonUtil.GetBool(p, "stopOnError", true);
            List<object> results = new List<object>();
            int executed = 0, failed = 0;
            foreach (object item in calls)
            {
                if (stopOnError && failed > 0)
                    break;
                Dictionary<string, object> call = item as Dictionary<string, object> ?? new Dictionary<string, object>();
                string method = JsonUtil.GetString(call, "method", "");
                executed++;
                try
                {
                    if (method == "batch")
                        throw new McpException("E_INVALID_ARGUMENT", "batch cannot be nested");
                    object result = Dispatcher.Execute(method, JsonUtil.GetDict(call, "params"));
                    results.Add(new Dictionary<string, object> { { "method", method }, { "ok", true }, { "result", result } });
                }
                catch (McpException ex)
                {
                    // Dispatcher.Execute turns every other exception into an McpException.
                    failed++;
                    results.Add(new Dictionary<string, object>
                    {
                        { "method", method },
                        { "ok", false },
                        { "error", new Dictionary<string, object> { { "code", ex.Code }, { "message", ex.Message } } }
                    });
                }
            }
            return Envelope.Ok(new Dictionary<string, object> { { "results", results }, { "executed", executed }, { "failed", failed } });
        }
    }
}
