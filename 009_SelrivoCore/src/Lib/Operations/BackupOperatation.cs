/*
 * Copies the database by running CopyDatabase.CopyDatabaseAsync and blocking until it finishes.
 * The class also holds two private routines that drive the default database's document and
 * collection calls through SingletonPattern<DatabaseManager>. One writes to, reads and lists the
 * subcollections of a single document path. The other reads a bets collection and, for each
 * document in it, sets and then unsets a bets field.
 */
using System;
using System.Threading.Tasks;
using Selrivo.Core.Commom;
using Selrivo.Core.Database;
using Selrivo.Core.Database.MongoCast;
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Lib.Operations;

public class BackupOperatation
{
	public void Execute()
	{
        CopyDatabase copyDatabase = new  CopyDatabase();
        // Wait blocks the calling thread until the copy ends, and a failure in the copy surfaces
        // here wrapped in an AggregateException.
        copyDatabase.CopyDatabaseAsync().Wait();

    }
    
    /// <summary>
    /// Being async void, this cannot be awaited by a caller, and it starts with the same blocking
    /// copy as Execute before any document call.
    /// </summary>
    async void  TestDatabaseImplementation()
    {
        CopyDatabase copyDatabase = new  CopyDatabase();
        copyDatabase.CopyDatabaseAsync().Wait();
        string path =$"lottolocos/usuario/sabidos/34";
        await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(path).SetAsync(new {teste = "Fulano"});
        await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(path).SetFieldsAsync(new { teste = "Fulano" ,data = DateTime.Now});
        bool  exists = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(path).Exists;
        var document = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(path).GetSnapshotAsync();
        var partialDocument = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(path).GetSnapshotSpecificFieldsAsync(new[] {"xxx"});
        SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("lottolocos").Document("usuario").ListCollections();
        SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(path).ListCollections();
        
    }
    
    async Task  TesteAsync()
    {
        
        var query =await   SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("lottolocos/YW5kcmVAc3BvbHRpLmNvbS5icg==/lotteries/1/bets").GetSnapshotAsync();
        
        foreach (var documento in query.Documents)
        {
            _ = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document("lottolocos/YW5kcmVAc3BvbHRpLmNvbS5icg==/lotteries/1/bets/"+documento.Id).SetFieldsAsync( 
               new {bets = "teste valor" });
            
            
        }
        // This pass walks the same snapshot as the loop above, so it addresses exactly the
        // documents that loop wrote to.
        foreach (var documento in query.Documents)
        {
          
            _ = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document("lottolocos/YW5kcmVAc3BvbHRpLmNvbS5icg==/lotteries/1/bets/"+documento.Id).UnsetFieldsAsync(new {bets = "teste valor" });
        }
    }
}
