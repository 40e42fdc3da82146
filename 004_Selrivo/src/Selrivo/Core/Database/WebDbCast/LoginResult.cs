/*
 * Carries the outcome of a login call: a success flag, identity fields held as untyped objects, a
 * message and a numeric code.
 */
namespace Selrivo.Core.Database.WebDbCast
{
    public class LoginResult
    {
        public bool Success { get; set; }
        public object Id { get; set; }
        public object Token { get; set; }
        public object Email { get; set; }
        public object FullName { get; set; }
        public object Fake { get; set; }
        public object Message { get; internal set; }
        public int code { get; internal set; }
    }
}
