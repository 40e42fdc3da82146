namespace Selrivo.Core.Lib.Operations;

// Operações que o OperationsManager conhece mas que este servidor não traz: relatórios estatísticos
// ("estatisticas"). O Initialize não a cria, então o laço dela não sobe.

public class StatisticsOperatation
{
    public void Execute() => throw new NotSupportedException("Relatórios estatísticos não disponíveis neste servidor.");
}
