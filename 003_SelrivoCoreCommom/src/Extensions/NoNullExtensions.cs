/*
 * Extension methods that turn a nullable value, or a null string, into a plain value. The caller
 * can choose the fallback, which defaults to zero, false or an empty string. For example,
 * ((int?)null).NoNull(5) gives 5, and ((int?)3).NoNull(5) gives 3.
 */
namespace Selrivo.Core.Commom.Extensions
{
    /// <summary>
    /// Valores padrão para tipos anuláveis.
    /// </summary>
    public static class NoNullExtensions
    {
        public static int NoNull(this int? value, int fallback = 0) => value.GetValueOrDefault(fallback);

        public static float NoNull(this float? value, float fallback = 0f) => value.GetValueOrDefault(fallback);

        public static decimal NoNull(this decimal? value, decimal fallback = 0m) => value.GetValueOrDefault(fallback);

        public static double NoNull(this double? value, double fallback = 0d) => value.GetValueOrDefault(fallback);

        public static long NoNull(this long? value, long fallback = 0L) => value.GetValueOrDefault(fallback);

        public static bool NoNull(this bool? value, bool fallback = false) => value.GetValueOrDefault(fallback);

        public static string NoNull(this string value, string fallback = "") => value ?? fallback;
    }
}
