/*
 * Separator between collection segments in Web DB paths, as in "a/1/b/2".
 */
namespace Selrivo.Core.Database.WebDbCast
{
    public static class WebDBConstants
    {
        public const char CollectionSeparator = '/';
    }
}
