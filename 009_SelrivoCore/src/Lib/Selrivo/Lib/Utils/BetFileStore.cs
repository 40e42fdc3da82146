namespace Selrivo.Lib.Utils
{
    public static class BetFileStore
    {
        public static Task<int> ReleaseRemovedBets() => throw new NotImplementedException();
        public static Task<int> PurgeScheduledDeletions(TimeSpan after) => throw new NotImplementedException();
        public static Task<int> SweepOrphanBlobs(TimeSpan minAge) => throw new NotImplementedException();
        public static Task<int> ExpireLocalCache(TimeSpan unusedFor, long maxBytes) => throw new NotImplementedException();
        public static string ResolveBetFile(string userId, string lotteryId, string betId, string solutionFileName) => throw new NotImplementedException();
        public static Stream GetPrepareFileStream(string userId, string lotteryId, string betId, string solutionFileName) => throw new NotImplementedException();
    }

    public static class LocalStorageProbe
    {
        public static Task RefreshAsync() => throw new NotImplementedException();
    }
}
