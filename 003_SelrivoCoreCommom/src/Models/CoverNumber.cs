/*
 * Pairs an integer value with a group name string.
 */
namespace Selrivo.Core.Commom.Models;
public class CoverNumber
{
    public int value { get; set; }
    public string group { get; set; }
}
