namespace Selrivo.Core.Lib.Operations;

// Operações que o OperationsManager conhece mas que este servidor não traz: tarefas dos clientes
// ("clientes") e junção dos métodos. O Initialize não as cria, então os laços delas não sobem.

public class SolveCustomersOperation
{
    public void Execute() => throw new NotSupportedException("Tarefas dos clientes não disponíveis neste servidor.");
}

public class SolveOperation
{
    public void Execute() => throw new NotSupportedException("Junção dos métodos não disponível neste servidor.");
}
