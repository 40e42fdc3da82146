/*
 * Exposes the complement-based inverse Renvitia cover method as a method operation.
 */
namespace Selrivo.Core.Lib.Operations;

public class RenvitiaInverseMethodOperation : BaseMethodOperation
{
    public RenvitiaInverseMethodOperation() : base(new GodNumber.CPlusPlus.RenvitiaMethodInverse())
    {
    }
}
