using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Tasks;

namespace Selrivo.Lib.Cover;

/// <summary>
/// Aviso de andamento de uma roda: progresso (a máquina fica abaixo de 100; o 100 quem manda é o Solver),
/// ciclos (iterações), custo (blocos da melhor solução) e status.
/// </summary>
public delegate void ChangeStatusEventHandler(INewCoverMachine method, string methodName, string key, float progress, long cycles, long cost, TaskStatuses status, string message);

/// <summary>
/// Máquina de desdobramento (cobertura C(v,k,m,t)); só os membros que o CoverProcess e o serviço usam.
/// </summary>
public interface INewCoverMachine : IDisposable
{
    string Name { get; }
    /// <summary>Código fixo do método ("GreeAlg"...), legível antes de SetParams.</summary>
    string MethodName { get; }
    /// <summary>Chave "v-k-m-t", definida em SetParams.</summary>
    string WhellKey { get; }
    /// <summary>Dependentes avisados a cada evento; começa vazia, nunca nula.</summary>
    List<IDocumentSnapshot> DependecyDocs { get; set; }
    /// <summary>Hora local do início.</summary>
    DateTime InitDateTime { get; }
    bool Canceled { get; }
    string Error { get; }
    bool IsImporter { get; }
    event ChangeStatusEventHandler ChangeStatusEvent;
    /// <summary>Nova instância do mesmo método.</summary>
    INewCoverMachine Create();
    void SetParams(int v, int k, int m, int t, string tempId);
    void SetArgs(string args);
    bool CanSolve();
    void Start();
    void Stop();
    /// <summary>Bloqueante; um bloco por item (codificação em GodNumber.CPlusPlus.CoverMachineBase).</summary>
    List<UInt128> Solve(int v, int k, int m, int t, string tempId);
    /// <summary>Pode vir de outra thread; o Solve retorna logo depois.</summary>
    void Cancel(bool pause = false);
}
