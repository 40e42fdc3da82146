/*
 * Keeps one database document per task run. StartAsync writes the opening record with status
 * running, and one of CompleteAsync, FailAsync or CancelAsync later adds the closing fields
 * through FinishAsync. Every write goes through WriteAsync, which catches any exception and only
 * logs it, so callers can await these calls without guarding them. The caller must keep the
 * execution id and the start timestamp, because the finishing calls need both.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Database;
using Selrivo.Lib.Utils;

namespace Selrivo.Lib.Tasks
{
    /// <summary>
    /// Registro de cada execução no documento task-executions/&lt;executionId&gt;: {executionId, kind, method, key,
    /// machineId, userId, lotteryId, betId, parameters, status "running" e depois "completed", "failed" ou "canceled",
    /// startedAt, finishedAt, durationMs, result, error}; tempos em milissegundos JavaScript.
    /// Nunca lança: uma falha de gravação só vai para o log e a execução segue.
    /// </summary>
    public static class TaskExecutionAudit
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the id can be used directly as
        /// the document name under task-executions/.
        /// </summary>
        public static string NewExecutionId() => Guid.NewGuid().ToString("N");

        public static Task StartAsync(string executionId, string kind, string method, string key, string machineId, string userId, string lotteryId, string betId, object parameters) =>
            WriteAsync(executionId, new Dictionary<string, object>
            {
                { "executionId", executionId }, { "kind", kind }, { "method", method }, { "key", key }, { "machineId", machineId },
                { "userId", userId }, { "lotteryId", lotteryId }, { "betId", betId }, { "parameters", parameters },
                { "status", "running" }, { "startedAt", JavascriptUtil.GetJavascriptTimeStamp(DateTime.UtcNow) }
            });

        public static Task CompleteAsync(string executionId, long startedAt, object result) => FinishAsync(executionId, startedAt, "completed", "result", result);

        public static Task FailAsync(string executionId, long startedAt, string error) => FinishAsync(executionId, startedAt, "failed", "error", error);

        public static Task CancelAsync(string executionId, long startedAt) => FinishAsync(executionId, startedAt, "canceled", null, null);

        private static Task FinishAsync(string executionId, long startedAt, string status, string field, object value)
        {
            long finishedAt = JavascriptUtil.GetJavascriptTimeStamp(DateTime.UtcNow);
            // durationMs is a plain subtraction of JavaScript timestamps, so startedAt must be a
            // millisecond timestamp on the same clock; for example, startedAt 1000 and finishedAt
            // 4500 give 3500.
            var fields = new Dictionary<string, object> { { "status", status }, { "finishedAt", finishedAt }, { "durationMs", finishedAt - startedAt } };
            // Only CancelAsync passes a null field, so a canceled run carries neither result nor
            // error.
            if (field != null)
                fields[field] = value;
            return WriteAsync(executionId, fields);
        }

        private static async Task WriteAsync(string executionId, Dictionary<string, object> fields)
        {
            try
            {
                await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document("task-executions/" + executionId).SetFieldsAsync(fields);
            }
            catch (Exception x)
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Nao conseguiu gravar a execucao " + executionId + ": " + x.Message);
            }
        }
    }
}
