/*
 * Strips diacritics: FormD splits each accented letter into a base letter plus combining marks,
 * the marks are dropped, and FormC recomposes the rest; null or empty input comes back unchanged.
 */
using System.Globalization;
using System.Text;

namespace Selrivo.Core.Commom
{
    public static class StringUtil
    {
        public static string RemoveAccents(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var builder = new StringBuilder();
            foreach (var c in text.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
