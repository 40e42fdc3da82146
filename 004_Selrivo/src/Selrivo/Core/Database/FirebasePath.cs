/*
 * Builds slash-separated Firestore paths from ids, e.g. BuildBetPath("u1", "l2", "b3") gives
 * "lottolocos/u1/lotteries/l2/bets/b3", a document path of six segments.
 */
namespace Selrivo.Core.Database {

    public class FirebasePath
    {
        public static string BuildBetPath(string userId, string lotteryId, string betId)
        {
            return $"lottolocos/{userId}/lotteries/{lotteryId}/bets/{betId}";
        }

        public static string BuildLotteryPath(string lotteryId)
        {
            return "config-lotteries/" + lotteryId;
        }

        public static string BuildCustomerPath(string userId, string lotteryId, string betId)
        {
            return "lottolocos/" + userId;
        }
    }
}
