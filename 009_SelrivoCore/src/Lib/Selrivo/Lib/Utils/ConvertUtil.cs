/*
 * Converts each block to its invariant-culture decimal string, keeping the list order.
 */
using System.Globalization;

namespace Selrivo.Lib.Utils
{
    public static class ConvertUtil
    {
        public static List<string> ListUI128ToListString(List<UInt128> values) =>
            values.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList();
    }
}
