/*
 * Checks each cover method against the same contract. Maquina maps a method code to a fresh
 * machine, which is configured with SetParams before CanSolve and Solve are called. Solve returns
 * colex ranks of k-subsets. Cobre rebuilds the blocks from those ranks and tests every m-subset by
 * brute force, so a result is judged without trusting the method. Other tests check that unfit
 * parameters are refused, that the importer reads its blocks from a text file, and that Cancel
 * interrupts a running Solve.
 */
using System.Numerics;
using GodNumber.CPlusPlus;
using Selrivo.Lib.Cover;
using Xunit;

namespace Selrivo.Tests;

public class CoverMethodsTests
{
    static readonly string[] Codigos = { "GreeAlg", "SimAnn", "MetLin", "MetRenvitia", "MetInvRenvitia", "ImpCust" };

    /// <summary>
    /// Any unmatched code, including "ImpCust", falls through to the importer, so a misspelled code
    /// yields an importer rather than an error.
    /// </summary>
    static INewCoverMachine Maquina(string codigo) => codigo switch
    {
        "GreeAlg" => new NewGreedyAlgorithm(),
        "SimAnn" => new NewSimulatedAnnealing(),
        "MetLin" => new LinearMethod(),
        "MetRenvitia" => new RenvitiaMethod(),
        "MetInvRenvitia" => new RenvitiaMethodInverse(),
        _ => new ImporterCustomerMethod(),
    };

    // Conferência independente: o posto colex r é a r-ésima máscara crescente de v bits com k bits ligados;
    // depois cada m-subconjunto é testado por força bruta.
    static bool Cobre(List<UInt128> postos, int v, int k, int m, int t)
    {
        // Masks come out in ascending order, which is colex order of the subsets. For v=7 and n=3,
        // index 0 is 0b0000111 and index 1 is 0b0001011. The helper scans all 2^v integers, so it
        // only suits the small v used here.
        List<int> Mascaras(int n) => Enumerable.Range(0, 1 << v).Where(x => BitOperations.PopCount((uint)x) == n).ToList();
        var blocos = postos.Select(p => Mascaras(k)[(int)p]).ToList();
        // Every m-mask must share at least t bits with some block. For example, draw 0b0000011
        // against block 0b0000111 shares two bits, which is enough when t=2.
        return Mascaras(m).All(x => blocos.Any(b => BitOperations.PopCount((uint)(b & x)) >= t));
    }

    [Theory]
    [InlineData("GreeAlg", 10, 5, 4, 3)]
    [InlineData("GreeAlg", 7, 3, 2, 2)]
    [InlineData("SimAnn", 10, 5, 4, 3)]
    [InlineData("SimAnn", 7, 3, 2, 2)]
    [InlineData("MetLin", 10, 5, 4, 3)]
    [InlineData("MetLin", 7, 3, 2, 2)]
    [InlineData("MetRenvitia", 10, 5, 4, 3)]
    [InlineData("MetRenvitia", 7, 3, 2, 2)]
    [InlineData("MetInvRenvitia", 10, 5, 4, 3)]
    [InlineData("MetInvRenvitia", 7, 3, 2, 2)]
    [InlineData("MetInvRenvitia", 8, 6, 6, 3)]
    public void MetodoDevolveCoberturaValida(string codigo, int v, int k, int m, int t)
    {
        // Create yields a disposable instance, and its MethodName must equal the code that chose
        // the machine.
        using var maquina = Maquina(codigo).Create();
        Assert.Equal(codigo, maquina.MethodName);
        maquina.SetParams(v, k, m, t, "");
        Assert.True(maquina.CanSolve());
        var postos = maquina.Solve(v, k, m, t, "");
        Assert.NotEmpty(postos);
        Assert.True(Cobre(postos, v, k, m, t));
    }

    [Fact]
    public void CadaMetodoRecusaOQueEstaAcimaDaCapacidade()
    {
        foreach (var codigo in Codigos)
        {
            // The three tuples have v=129, a block count of C(60,30), and t greater than m (4 >
            // 3). Every method must refuse each one.
            foreach (var (v, k, m, t) in new[] { (129, 6, 6, 4), (60, 30, 20, 10), (10, 5, 3, 4) })
            {
                var maquina = Maquina(codigo);
                maquina.SetParams(v, k, m, t, "");
                Assert.False(maquina.CanSolve(), $"{codigo} {v}-{k}-{m}-{t}");
            }
            // C(40,3) cabe, C(40,20) não: só o recozimento (que não percorre os blocos) aceita.
            var outra = Maquina(codigo);
            outra.SetParams(40, 20, 3, 2, "");
            Assert.Equal(codigo == "SimAnn", outra.CanSolve());
        }
    }

    [Fact]
    public void ImportadorAceitaSoArquivoQueCobre()
    {
        var arquivo = Path.GetTempFileName();
        // Every pair of the points 1..7 lies in one of these triples, so together they cover
        // 7-3-2-2. The pair 1,2 appears only in the first triple.
        var fano = new[] { "1 2 4", "2 3 5", "3 4 6", "4 5 7", "5 6 1", "6 7 2", "7 1 3" };
        File.WriteAllLines(arquivo, fano);
        var maquina = new ImporterCustomerMethod();
        maquina.SetParams(7, 3, 2, 2, "");
        maquina.SetArgs(arquivo);
        Assert.True(maquina.IsImporter && maquina.CanSolve());
        var postos = maquina.Solve(7, 3, 2, 2, "");
        Assert.Equal(7, postos.Count);
        Assert.True(Cobre(postos, 7, 3, 2, 2));
        // Dropping the first triple leaves the pair 1,2 uncovered. The same machine must then
        // return an empty list, which shows that Solve reads the file again.
        File.WriteAllLines(arquivo, fano.Skip(1));
        Assert.Empty(maquina.Solve(7, 3, 2, 2, ""));
        File.Delete(arquivo);
        // With the file gone, CanSolve turns false, so the check depends on the file existing when
        // it is called.
        Assert.False(maquina.CanSolve());
    }

    [Fact]
    public async Task CancelFazOSolveVoltarLogo()
    {
        var maquina = new NewSimulatedAnnealing();
        maquina.SetParams(22, 8, 6, 5, "");
        // Solve runs on a pool thread so the test can call Cancel on the same machine while the
        // search works.
        var solve = Task.Run(() => maquina.Solve(22, 8, 6, 5, ""));
        await Task.Delay(300);
        maquina.Cancel();
        // WhenAny returning solve means Solve ended within 2 s of Cancel. The cancelled run must
        // also report Canceled and yield an empty list.
        Assert.Same(solve, await Task.WhenAny(solve, Task.Delay(2000)));
        Assert.True(maquina.Canceled);
        Assert.Empty(await solve);
    }
}
