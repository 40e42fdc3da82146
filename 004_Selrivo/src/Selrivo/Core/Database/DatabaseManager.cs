/*
 * Singleton that creates the NoSQL back-ends on first creation, according to SelrivoEnvironment,
 * and hands them out either by fixed key or by the configured default type. A back-end that
 * OnCreate did not create stays null, so both lookups can return null.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Database.MongoCast;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Database {

    public class DatabaseManager : SingletonPattern<DatabaseManager>
    {
        private IDatabase? _ravenDB;
        private IDatabase? _mongoDB;
        public  IDatabase? _selrivoWebDb;

        public string? WorkDirectory { get; set; }

        protected override void OnCreate()
        {
            // In backup mode both the Mongo and the web back-ends are created; otherwise only the
            // one that matches the configured type, e.g. MONGODB leaves _selrivoWebDb null.
            if(SelrivoEnvironment.IsBackup() || SelrivoEnvironment.GetCurrentNoSqlDatabase() == SelrivoEnvironment.NoSqlDatabaseType.MONGODB) {
                _mongoDB = new SelrivoMongoDb();
            }

            if(SelrivoEnvironment.IsBackup() || SelrivoEnvironment.GetCurrentNoSqlDatabase() == SelrivoEnvironment.NoSqlDatabaseType.SELRIVOWEB) {
                _selrivoWebDb = new SelrivoWebDb(); 
            }

            base.OnCreate();
        }

        public IDatabase? Get(string key)
        {
            if(key == "WebDb") {
                return _selrivoWebDb;
            }

            if(key == "raven-selrivo") {
                return _ravenDB;
            }

            if(key == "mongo-selrivo") {
                return _mongoDB;
            }
            // Keys are matched exactly and case-sensitively; any other key throws.
            throw new NotImplementedException();
        }

        public IDatabase? GetDefaultDatabase()
        {
            switch (SelrivoEnvironment.GetCurrentNoSqlDatabase()) {

            case SelrivoEnvironment.NoSqlDatabaseType.MONGODB:
                return _mongoDB;
            case SelrivoEnvironment.NoSqlDatabaseType.RAVENDB:
                return _ravenDB;
            case SelrivoEnvironment.NoSqlDatabaseType.SELRIVOWEB:
                return _selrivoWebDb;
            default:
                // A type with no case here yields null.
                return null;
            }
        }
    }
}
