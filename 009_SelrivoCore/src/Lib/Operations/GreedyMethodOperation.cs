/*
 * Exposes the deterministic greedy cover algorithm as a runnable method operation.
 */
namespace Selrivo.Core.Lib.Operations;

public class GreedyMethodOperation : BaseMethodOperation
{
    public GreedyMethodOperation() : base(new GodNumber.CPlusPlus.NewGreedyAlgorithm())
    {
    }
}
