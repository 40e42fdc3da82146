namespace Selrivo.Lib.Cover
{
    /// <summary>
    /// Reserva de uma tarefa por uma máquina: campos claimedBy (id da máquina) e claimedUntil
    /// (timestamp JavaScript). Sem os campos, a tarefa não está reservada.
    /// </summary>
    public static class CoverClaim
    {
        public static string ClaimedBy(IDictionary<string, object> doc) =>
            doc != null && doc.TryGetValue("claimedBy", out var value) ? value?.ToString() : null;

        public static long ClaimedUntil(IDictionary<string, object> doc) =>
            doc != null && doc.TryGetValue("claimedUntil", out var value) && value != null ? Convert.ToInt64(value) : 0;

        public static bool IsHeldByOther(IDictionary<string, object> doc, string machineId, DateTime now)
        {
            var owner = ClaimedBy(doc);
            return !string.IsNullOrEmpty(owner)
                && !string.Equals(owner, machineId, StringComparison.OrdinalIgnoreCase)
                && Selrivo.Lib.Utils.JavascriptUtil.FromJavascriptTimeStamp(ClaimedUntil(doc)) > now;
        }
    }
}
