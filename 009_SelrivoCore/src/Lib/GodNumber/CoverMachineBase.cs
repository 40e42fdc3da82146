using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Cover;
using Selrivo.Lib.Tasks;

namespace GodNumber.CPlusPlus;

/// <summary>
/// Base das máquinas de desdobramento C(v,k,m,t): blocos de k números de {1..v} tais que todo
/// m-subconjunto encontra algum bloco em >= t números. Versão gerenciada (o nome do namespace vem da nativa).
///
/// Codificação de cada bloco no UInt128 de Solve: posto colex (sistema combinatório de números) do
/// k-subconjunto. Com o bloco c1 &lt; c2 &lt; ... &lt; ck (c = número - 1), posto = C(c1,1) + C(c2,2) + ... + C(ck,k).
/// O posto 0 é {1..k}: o {0} que o Solver devolve para v &lt;= k é o bloco único com todos os v números.
/// Internamente um bloco é máscara (bit n-1 = número n), daí v &lt;= 128; Encode/Decode convertem.
///
/// Capacidade: os C(v,m) m-subconjuntos ficam em memória (um contador cada), até MaxSubconjuntos;
/// os métodos exaustivos (guloso, linear, Renvitia) também exigem C(v,k) &lt;= MaxSubconjuntos e
/// C(v,k) x (m-subconjuntos cobertos por bloco) &lt;= MaxIncidencias.
/// </summary>
public abstract class CoverMachineBase : INewCoverMachine
{
    public const int MaxV = 128;
    public const double MaxSubconjuntos = 5_000_000, MaxIncidencias = 1_000_000_000;
    protected static readonly UInt128[,] C = new UInt128[MaxV + 1, MaxV + 1];

    static CoverMachineBase()
    {
        for (int n = 0; n <= MaxV; n++)
        {
            C[n, 0] = 1;
            for (int r = 1; r <= n; r++) C[n, r] = C[n - 1, r - 1] + C[n - 1, r];
        }
    }

    protected int v, k, m, t;
    // Lido nos laços do Solve; Cancel vem de outra thread.
    protected volatile bool canceled;
    long _proximoAviso = Environment.TickCount64 + 1000; // o primeiro aviso sai após 1 s de trabalho

    public abstract string Name { get; }
    public abstract string MethodName { get; }
    public string WhellKey { get; private set; } = "";
    public List<IDocumentSnapshot> DependecyDocs { get; set; } = new();
    public DateTime InitDateTime { get; private set; } = DateTime.Now;
    public bool Canceled => canceled;
    public string Error { get; protected set; } = "";
    public virtual bool IsImporter => false;
    public event ChangeStatusEventHandler ChangeStatusEvent;

    public INewCoverMachine Create() => (INewCoverMachine)Activator.CreateInstance(GetType())!;

    // tempId dava nome aos arquivos temporários da versão nativa; aqui não há nenhum.
    public void SetParams(int v, int k, int m, int t, string tempId)
    {
        (this.v, this.k, this.m, this.t) = (v, k, m, t);
        WhellKey = $"{v}-{k}-{m}-{t}";
    }

    public virtual void SetArgs(string args) { }

    // Parâmetros sãos; com v <= k o Solver devolve sozinho o bloco único.
    public virtual bool CanSolve() => v <= MaxV && 1 <= t && t <= Math.Min(k, m) && m <= v && (v <= k || Cabe());

    protected virtual bool Cabe() => (double)C[v, m] <= MaxSubconjuntos;

    protected bool CabeExaustivo() => (double)C[v, m] <= MaxSubconjuntos && (double)C[v, k] <= MaxSubconjuntos && (double)C[v, k] * PorBloco() <= MaxIncidencias;

    // Quantos m-subconjuntos um bloco cobre.
    protected double PorBloco()
    {
        double soma = 0;
        for (int i = t; i <= Math.Min(k, m); i++) soma += (double)C[k, i] * (double)C[v - k, m - i];
        return soma;
    }

    public void Start() => InitDateTime = DateTime.Now;

    // A nativa parava o trabalho; aqui o Solve é síncrono e já voltou quando o Solver chama Stop.
    public void Stop() { }

    public void Cancel(bool pause = false) => canceled = true;

    // Nada a liberar: os buffers são locais do Solve.
    public void Dispose() { }

    public List<UInt128> Solve(int v, int k, int m, int t, string tempId)
    {
        SetParams(v, k, m, t, tempId);
        if (v <= k) return new() { 0 };
        var blocos = Resolver();
        return canceled ? new() : blocos.Select(Encode).ToList();
    }

    /// <summary>Blocos (máscaras) que cobrem (v,k,m,t), com v > k.</summary>
    protected abstract List<UInt128> Resolver();

    public static UInt128 Encode(UInt128 bloco)
    {
        UInt128 posto = 0;
        for (int c = 0, i = 0; bloco != 0; c++, bloco >>= 1)
            if ((bloco & 1) != 0) posto += C[c, ++i];
        return posto;
    }

    public static UInt128 Decode(UInt128 posto, int k)
    {
        UInt128 bloco = 0;
        for (int i = k; i >= 1; i--)
        {
            int c = i - 1;
            while (c < MaxV - 1 && C[c + 1, i] <= posto) c++;
            posto -= C[c, i];
            bloco |= UInt128.One << c;
        }
        return bloco;
    }

    protected UInt128 Todos => v == MaxV ? UInt128.MaxValue : (UInt128.One << v) - 1;

    protected static int Pop(UInt128 x) => (int)UInt128.PopCount(x);

    // Posição do n-ésimo bit ligado (n a partir de 0).
    protected static int Nth(UInt128 x, int n)
    {
        for (; n > 0; n--) x &= x - 1;
        return (int)UInt128.TrailingZeroCount(x);
    }

    /// <summary>
    /// Percorre, em ordem lexicográfica, os r-subconjuntos X de {0..v-1} com |X ∩ s| >= t, entregando
    /// (posto colex de X, máscara de X). Com s = Todos são todos os r-subconjuntos. Para no cancelamento.
    /// </summary>
    protected void Encontros(UInt128 s, int r, Action<long, UInt128> f)
    {
        void Passo(int pos, int escolhidos, int dentro, long posto, UInt128 x)
        {
            if (canceled) return;
            if (escolhidos == r) { if (dentro >= t) f(posto, x); return; }
            if (v - pos < r - escolhidos || dentro + Math.Min(Pop(s >> pos), r - escolhidos) < t) return;
            UInt128 bit = UInt128.One << pos;
            Passo(pos + 1, escolhidos + 1, dentro + ((s & bit) != 0 ? 1 : 0), posto + (long)C[pos, escolhidos + 1], x | bit);
            Passo(pos + 1, escolhidos, dentro, posto, x);
        }
        Passo(0, 0, 0, 0, 0);
    }

    // Evento de andamento, no máximo um por segundo e sempre abaixo de 100.
    protected void Aviso(double progresso, long ciclos, long custo)
    {
        if (Environment.TickCount64 < _proximoAviso) return;
        _proximoAviso = Environment.TickCount64 + 1000;
        ChangeStatusEvent?.Invoke(this, MethodName, WhellKey, (float)Math.Min(99, progresso), ciclos, custo, TaskStatuses.Processing, "Processando");
    }

    /// <summary>
    /// Guloso clássico: entra sempre o k-subconjunto que cobre mais m-subconjuntos ainda descobertos
    /// (ganho guardado por bloco, no índice do posto colex). Com sorteio, os empates saem ao acaso.
    /// </summary>
    protected List<UInt128> Guloso(Random sorteio, double inicio = 0, double faixa = 99)
    {
        long nM = (long)C[v, m], nK = (long)C[v, k], faltam = nM;
        var coberto = new bool[nM];
        var ganho = new int[nK];
        Array.Fill(ganho, (int)PorBloco());
        var blocos = new List<UInt128>();
        while (faltam > 0 && !canceled)
        {
            long melhor = 0;
            int empates = 1;
            for (long j = 1; j < nK; j++)
                if (ganho[j] > ganho[melhor]) { melhor = j; empates = 1; }
                else if (sorteio != null && ganho[j] == ganho[melhor] && sorteio.Next(++empates) == 0) melhor = j;
            var bloco = Decode((UInt128)melhor, k);
            blocos.Add(bloco);
            Encontros(bloco, m, (i, subconjunto) =>
            {
                if (coberto[i]) return;
                coberto[i] = true;
                faltam--;
                Encontros(subconjunto, k, (j, _) => ganho[j]--);
            });
            Aviso(inicio + faixa * (nM - faltam) / nM, blocos.Count, blocos.Count);
        }
        return blocos;
    }
}
