namespace GodNumber.CPlusPlus;

/// <summary>
/// Recozimento simulado clássico para coberturas: com b blocos fixos, o custo é o número de m-subconjuntos
/// descobertos; o movimento troca um número de um bloco por um de fora (delta pelos contadores) e aceita
/// pelo critério de Metropolis. Ao zerar, guarda a solução e tenta com b-1; para quando um nível não zera
/// em PassosPorNivel movimentos. Começa do guloso quando ele cabe; senão de uma cobertura rápida, e aí só
/// precisa dos C(v,m) contadores.
/// </summary>
public class NewSimulatedAnnealing : CoverMachineBase
{
    const int PassosPorNivel = 20_000;
    public override string Name => "Recozimento simulado";
    public override string MethodName => "SimAnn";

    protected override List<UInt128> Resolver()
    {
        var sorteio = new Random();
        long nM = (long)C[v, m], descobertos = 0, ciclos = 0;
        var vezes = new int[nM];
        var blocos = CabeExaustivo() ? Guloso(null, 0, 0) : new List<UInt128>();
        foreach (var bloco in blocos) Encontros(bloco, m, (i, _) => vezes[i]++);
        var todos = Todos;
        // Cobertura rápida: cada m-subconjunto descoberto ganha um bloco com k dos seus números (ou todos e outros ao acaso).
        Encontros(todos, m, (i, subconjunto) =>
        {
            if (vezes[i] > 0) return;
            var bloco = subconjunto;
            while (Pop(bloco) > k) bloco &= bloco - 1;
            while (Pop(bloco) < k) bloco |= UInt128.One << Nth(todos & ~bloco, sorteio.Next(v - Pop(bloco)));
            blocos.Add(bloco);
            Encontros(bloco, m, (j, _) => vezes[j]++);
        });
        var melhor = new List<UInt128>(blocos);
        double limite = Math.Ceiling(nM / PorBloco());
        while (blocos.Count > 1 && !canceled)
        {
            int x = sorteio.Next(blocos.Count);
            Encontros(blocos[x], m, (i, _) => { if (--vezes[i] == 0) descobertos++; });
            blocos[x] = blocos[^1];
            blocos.RemoveAt(blocos.Count - 1);
            double temperatura = 0.6;
            for (int passo = 0; descobertos > 0 && passo < PassosPorNivel && !canceled; passo++, ciclos++)
            {
                int j = sorteio.Next(blocos.Count);
                var bloco = blocos[j];
                var novo = bloco ^ (UInt128.One << Nth(bloco, sorteio.Next(k))) ^ (UInt128.One << Nth(todos & ~bloco, sorteio.Next(v - k)));
                long delta = 0;
                Encontros(bloco, m, (i, s) => { if (vezes[i] == 1 && Pop(novo & s) < t) delta++; });
                Encontros(novo, m, (i, s) => { if (vezes[i] == 0 && Pop(bloco & s) < t) delta--; });
                if (delta <= 0 || sorteio.NextDouble() < Math.Exp(-delta / temperatura))
                {
                    Encontros(bloco, m, (i, _) => { if (--vezes[i] == 0) descobertos++; });
                    Encontros(novo, m, (i, _) => { if (vezes[i]++ == 0) descobertos--; });
                    blocos[j] = novo;
                }
                temperatura *= 0.99995;
                Aviso(99 * limite / melhor.Count, ciclos, melhor.Count);
            }
            if (descobertos > 0) break;
            melhor = new List<UInt128>(blocos);
        }
        return melhor;
    }
}
