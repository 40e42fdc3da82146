namespace GodNumber.CPlusPlus;

/// <summary>
/// Método linear: uma passada determinística pelos k-subconjuntos em ordem lexicográfica; entra todo
/// bloco que cobre algum m-subconjunto ainda descoberto (first-fit). Sempre válido, porém maior que o guloso.
/// </summary>
public class LinearMethod : CoverMachineBase
{
    public override string Name => "Método linear";
    public override string MethodName => "MetLin";
    protected override bool Cabe() => CabeExaustivo();

    protected override List<UInt128> Resolver()
    {
        long nM = (long)C[v, m], faltam = nM, ciclos = 0;
        var coberto = new bool[nM];
        var blocos = new List<UInt128>();
        Encontros(Todos, k, (posto, bloco) =>
        {
            if (faltam == 0) return;
            long novos = 0;
            // Marcar já é seguro: se nada era novo, nada muda.
            Encontros(bloco, m, (i, _) => { if (!coberto[i]) { coberto[i] = true; novos++; } });
            if (novos > 0) { blocos.Add(bloco); faltam -= novos; }
            Aviso(99.0 * (nM - faltam) / nM, ++ciclos, blocos.Count);
        });
        return blocos;
    }
}
