/*
 * Windows paths to service-account key files, one per build mode, which SelrivoFirebase puts into
 * the credentials variable.
 */
namespace Selrivo.Core.Database {

    public class GoogleConstants
    {
        public GoogleConstants()
        {
        }

        public static string SERVICE_ACCOUNT_PATH_RELEASE="C:\\Google\\Cloud SDK\\service-account.json";
        public static string SERVICE_ACCOUNT_PATH_DEBUG="C:\\Google\\Cloud SDK\\selrivo-debug-04eb3957d29c.json";
    }
}
