/*
 * Server roles; Server is an alias of Tertiary and shares its value 2.
 */
namespace Selrivo.Core.Commom
{
    public enum ServerTiers
    {
        Secondary = 0,
        Primary = 1,
        Tertiary = 2,
        Server = Tertiary,
    }
}
