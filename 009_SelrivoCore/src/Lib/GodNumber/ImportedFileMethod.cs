namespace GodNumber.CPlusPlus;

/// <summary>
/// Só dá o código da biblioteca onde o Solver publica as importações (methods/ImpFile/cover-solutions/&lt;WhellKey&gt;
/// e covers/ImpFile/...). "ImpFile" foi escolhido aqui, distinto de "ImpCust"; quem lê as importações usa o mesmo.
/// </summary>
public class ImportedFileMethod : CoverMachineBase
{
    public override string Name => "Arquivo importado";
    public override string MethodName => "ImpFile";
    protected override List<UInt128> Resolver() => throw new NotSupportedException();
}
