/*
 * Enumerations for bet situations, bet task kinds and license types, with display texts in
 * Description attributes. In BetTaskTypes, work kinds are 0 to 7 and removal kinds start at 100.
 */
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Commom.InterCommunication;
using System.ComponentModel;

namespace Selrivo.Core.Commom.Models
{
    public enum BetSituations
    {
        [Description("Normal")]
        Normal = 0,

        /// <summary>
        /// The display texts of WaitingMachine and WaitingHuman read differently from their member
        /// names, so code should compare the member, not the text.
        /// </summary>
        [Description("Processando")]
        WaitingMachine = 1,

        [Description("Aguardando")]
        WaitingHuman = 2,

        [Description("Erro")]
        Error = 99,
    }
    public enum BetTaskTypes{

        [Description("Sem atividade")]
        None=0,

        [Description("Combinação de dezenas")]
        Cover=1,

        [Description("Filtragem")]
        Filter=2,

       
        [Description("Conferir")]
        Check=3,

        
        [Description("Simulação")]
        Simulate=4,

        [Description("Apostas aleatórias")]
        RandomGenerateBets=5,

        [Description("Importando aposta")]
        ImportBets=6,

        [Description("Importando desdobramento")]
        ImportCover=7,

       
        [Description("Deletar")]
        Delete=100,

        [Description("Remover Simulação")]
        DeleteSimulate=101,

        [Description("Remover Verificação")]
        DeleteCheck=102,

    }

    public enum LicenseTypes
    {
        /// <summary>
        /// License values are spaced: an evaluation license is 0 and a definitive license is 10.
        /// </summary>
        Evaluation = 0,
        Definitive = 10,
    }
}
