/*
 * Exposes the randomized, pruned greedy Renvitia cover method as a method operation.
 */
namespace Selrivo.Core.Lib.Operations;

public class RenvitiaMethodOperation : BaseMethodOperation
{
    public RenvitiaMethodOperation() : base(new GodNumber.CPlusPlus.RenvitiaMethod())
    {
    }
}
