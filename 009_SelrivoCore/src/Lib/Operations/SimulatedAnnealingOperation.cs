/*
 * Exposes the simulated annealing cover method as a runnable method operation.
 */
namespace Selrivo.Core.Lib.Operations;

public class SimulatedAnnealingOperation : BaseMethodOperation
{
    public SimulatedAnnealingOperation() : base(new GodNumber.CPlusPlus.NewSimulatedAnnealing())
    {
    }
}
