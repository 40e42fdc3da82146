/*
 * Lists task status codes with display texts in Description attributes. In-progress states are 0
 * to 2, success is 10, and cancelled, aborted or failed states are 90 and above.
 */
using System.ComponentModel;

namespace Selrivo.Core.Commom.Bets
{
    public enum LotteryTaskStatuses
    {
        [Description("Aguardando")]
        Waiting = 0,

        [Description("Processando")]
        Processing = 1,

        [Description("Salvando")]
        Saving = 2,

        [Description("Finalizada com sucesso")]
        Success = 10,

        [Description("Cancelada")]
        Cancel = 90,

        [Description("Abortada")]
        Abort = 91,

        [Description("Finalizada com erro")]
        Error = 99,
    }
}
