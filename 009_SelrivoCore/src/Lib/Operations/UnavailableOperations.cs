namespace Selrivo.Core.Lib.Operations;

// Operações que o OperationsManager conhece mas que este servidor não traz: tarefas dos clientes
// ("clientes"), junção dos métodos e relatórios estatísticos ("estatisticas"). O Initialize não as
// cria, então os laços delas não sobem.

public class SolveCustomersOperation
{
    public void Execute() => throw new NotSupportedException("Tarefas dos clientes não disponíveis neste servidor.");
}

public class SolveOperation
{
    public void Execute() => throw new NotSupportedException("Junção dos métodos não disponível neste servidor.");
}

public class StatisticsOperatation
{
    public void Execute() => throw new NotSupportedException("Relatórios estatísticos não disponíveis neste servidor.");
}
