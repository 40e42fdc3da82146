namespace Selrivo.Core.Lib.Operations;

// Operações que o OperationsManager conhece mas que este servidor não traz: relatórios estatísticos
// ("estatisticas") e atualização de resultados ("resultados"). O Initialize não as cria, então os
// laços delas não sobem.

public class StatisticsOperatation
{
    public void Execute() => throw new NotSupportedException("Relatórios estatísticos não disponíveis neste servidor.");
}

public class UpdateResultsOperatation
{
    public void Execute() => throw new NotSupportedException("Atualização de resultados não disponível neste servidor.");
}
