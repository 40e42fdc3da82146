namespace GodNumber.CPlusPlus;

/// <summary>
/// Renvitia inverso, por complemento: B cobre M (|B ∩ M| >= t) se e só se o complemento de B (v-k números)
/// encontra o de M (v-m) em >= v-k-m+t. Resolve (v, v-k, v-m, v-k-m+t) com o Renvitia e devolve os
/// complementos; serve quando k > v/2. Com v-k-m+t <= 0 qualquer bloco sozinho já cobre.
/// </summary>
public class RenvitiaMethodInverse : RenvitiaMethod
{
    public override string Name => "Método Renvitia inverso";
    public override string MethodName => "MetInvRenvitia";

    protected override bool Cabe() => v - k - m + t <= 0 || NoComplemento(() => base.Cabe());

    protected override List<UInt128> Resolver()
    {
        if (v - k - m + t <= 0) return new() { Decode(0, k) };
        var todos = Todos;
        return NoComplemento(() => base.Resolver()).Select(bloco => todos & ~bloco).ToList();
    }

    T NoComplemento<T>(Func<T> acao)
    {
        var antes = (k, m, t);
        (k, m, t) = (v - k, v - m, v - k - m + t);
        try { return acao(); }
        finally { (k, m, t) = antes; }
    }
}
