/*
 * Deterministic greedy cover method that runs the base class greedy with null in place of a random
 * source, only where exhaustive enumeration fits.
 */
namespace GodNumber.CPlusPlus;

/// <summary>Guloso clássico (CoverMachineBase.Guloso), determinístico.</summary>
public class NewGreedyAlgorithm : CoverMachineBase
{
    public override string Name => "Algoritmo guloso";
    public override string MethodName => "GreeAlg";
    protected override bool Cabe() => CabeExaustivo();
    protected override List<UInt128> Resolver() => Guloso(null);
}
