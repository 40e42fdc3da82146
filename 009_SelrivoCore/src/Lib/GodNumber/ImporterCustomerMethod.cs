namespace GodNumber.CPlusPlus;

/// <summary>
/// Importa o desdobramento do cliente. O Solver repassa sem mudança o campo "args" de cover-solutions;
/// aqui ele é o caminho de um arquivo texto local, lido com File.ReadLines: uma linha por bloco, com os
/// k números (1..v) separados por espaço, vírgula, ponto e vírgula ou tab; linhas vazias são ignoradas.
/// Solve devolve os blocos se cobrem (v,k,m,t), senão lista vazia (o Solver rejeita a importação).
/// </summary>
public class ImporterCustomerMethod : CoverMachineBase
{
    string _arquivo = "";
    public override string Name => "Importação do cliente";
    public override string MethodName => "ImpCust";
    public override bool IsImporter => true;
    public override void SetArgs(string args) => _arquivo = args;
    public override bool CanSolve() => File.Exists(_arquivo) && base.CanSolve();

    protected override List<UInt128> Resolver()
    {
        var blocos = new List<UInt128>();
        int linha = 0;
        foreach (var texto in File.ReadLines(_arquivo))
        {
            linha++;
            var numeros = texto.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (numeros.Length == 0) continue;
            UInt128 bloco = 0;
            foreach (var numero in numeros)
                if (int.TryParse(numero, out int n) && n >= 1 && n <= v) bloco |= UInt128.One << (n - 1);
            if (numeros.Length != k || Pop(bloco) != k)
            {
                Error = $"A linha {linha} do arquivo importado não tem {k} números distintos entre 1 e {v}";
                return new();
            }
            blocos.Add(bloco);
        }
        var coberto = new bool[(long)C[v, m]];
        foreach (var bloco in blocos) Encontros(bloco, m, (i, _) => coberto[i] = true);
        return coberto.All(c => c) ? blocos : new();
    }
}
