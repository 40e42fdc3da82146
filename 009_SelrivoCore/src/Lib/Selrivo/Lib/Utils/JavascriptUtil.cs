namespace Selrivo.Lib.Utils
{
    /// <summary>
    /// Timestamps do JavaScript: milissegundos desde 1970-01-01 UTC.
    /// </summary>
    public static class JavascriptUtil
    {
        public static long GetJavascriptTimeStamp(DateTime date) =>
            (long)(date.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;

        /// <summary>Devolve a hora local, comparável com DateTime.Now.</summary>
        public static DateTime FromJavascriptTimeStamp(long timestamp) =>
            DateTime.UnixEpoch.AddMilliseconds(timestamp).ToLocalTime();
    }
}
