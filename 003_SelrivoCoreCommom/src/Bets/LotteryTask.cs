/*
 * Holds the fields of a lottery task: its identity, the machine, user, bet and lottery it belongs
 * to, its status and times, its progress as currentStep out of totalSteps, and its bet-generation
 * limits. It has no logic of its own.
 */
namespace Selrivo.Core.Commom.Bets
{
    public class LotteryTask
    {
        public string description { get; set; }
        public string machineId { get; set; }
        public string id { get; set; }
        public int taskType { get; set; }
        public long createDate { get; set; }
        public int status { get; set; }
        public long finishDate { get; set; }
        public object data { get; set; }
        public long totalSteps { get; set; }
        public long currentStep { get; set; }
        public bool forceFinish { get; set; }
        public long maxGenerateBets { get; set; }
        public long stopGenerateBets { get; set; }
        /// <summary>
        /// Because filterOn is nullable, "not set" is kept distinct from false.
        /// </summary>
        public bool? filterOn { get; set; }
        public int action { get; set; }
        public string stopDescription { get; set; }
        public string betId { get; set; }
        public string lotteryId { get; set; }
        public string userId { get; set; }
        public string deviceType { get; set; }
    }
}
