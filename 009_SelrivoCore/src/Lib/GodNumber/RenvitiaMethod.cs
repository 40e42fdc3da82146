namespace GodNumber.CPlusPlus;

/// <summary>
/// Método Renvitia: guloso com empates sorteados, repetido Tentativas vezes; de cada solução saem os
/// blocos redundantes (os que só cobrem o que outro bloco já cobre) e fica a menor.
/// </summary>
public class RenvitiaMethod : CoverMachineBase
{
    const int Tentativas = 10;
    public override string Name => "Método Renvitia";
    public override string MethodName => "MetRenvitia";
    protected override bool Cabe() => CabeExaustivo();

    protected override List<UInt128> Resolver()
    {
        var sorteio = new Random();
        List<UInt128> melhor = null;
        for (int tentativa = 0; tentativa < Tentativas && !canceled; tentativa++)
        {
            var blocos = Podar(Guloso(sorteio, 99.0 * tentativa / Tentativas, 99.0 / Tentativas), sorteio);
            if (melhor == null || blocos.Count < melhor.Count) melhor = blocos;
        }
        return melhor ?? new();
    }

    List<UInt128> Podar(List<UInt128> blocos, Random sorteio)
    {
        var vezes = new int[(long)C[v, m]];
        foreach (var bloco in blocos) Encontros(bloco, m, (i, _) => vezes[i]++);
        var ficam = new List<UInt128>();
        foreach (var bloco in blocos.OrderBy(_ => sorteio.Next()))
        {
            bool sobra = true;
            Encontros(bloco, m, (i, _) => sobra &= vezes[i] > 1);
            if (sobra) Encontros(bloco, m, (i, _) => vezes[i]--);
            else ficam.Add(bloco);
        }
        return ficam;
    }
}
