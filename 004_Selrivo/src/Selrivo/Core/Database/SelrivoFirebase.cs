/*
 * Singleton that opens the Firestore and Cloud Storage clients when it is first created. The
 * _debug flag picks the credentials file, the Firestore project and, through ServerName, the
 * storage bucket, so all three stay in the same mode.
 */
using Google.Cloud.Firestore;
using Google.Cloud.Storage.V1;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;

namespace Selrivo.Core.Database {

    public class SelrivoFirebase : SingletonPattern<SelrivoFirebase>
    {
        private FirestoreDb? _db;
        private   StorageClient? _storage;
        private bool _debug = true;

        protected override void OnCreate()
        {
            base.OnCreate();

            if(_debug) {
                InitialzeDebug();
            
            }else{
            InitialzeRelease();
            }

            // Created after the credentials variable is set, so it picks up the same key file
            // through Application Default Credentials.
            _storage = StorageClient.Create();
        }

        private void InitialzeRelease()
        {
            // The variable is process-wide and is read when each client is created.
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", GoogleConstants.SERVICE_ACCOUNT_PATH_RELEASE);
            _db = FirestoreDb.Create("selrivo");
        }

        private void InitialzeDebug()
        {
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", GoogleConstants.SERVICE_ACCOUNT_PATH_DEBUG);
            _db = FirestoreDb.Create("selrivo-debug");
        }

        public FirestoreDb? FirestoreDb => _db;

        public StorageClient? Storage => _storage;
        public string ServerName {
            get {
                if(_debug) {
                    return "selrivo-debug.appspot.com";
                }
                return "selrivo.appspot.com";
            }
        }
    }
}
