/*
 * Carries the fields of a task tied to a lottery; it holds no logic, and its data payload is typed
 * as object.
 */
namespace Selrivo.Core.Commom.Bets
{
    public class LotteryDrawnTask
    {
        public string lotteryId { get; set; }
        public int status { get; set; }
        public string id { get; set; }
        public long createDate { get; set; }
        public object data { get; set; }
        public string reportType { get; set; }
        public string executionId { get; set; }
        public string requesterUserId { get; set; }
    }
}
