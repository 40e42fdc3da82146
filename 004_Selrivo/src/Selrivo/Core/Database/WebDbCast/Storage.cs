/*
 * Implements IStorage on the Web API's storage calls, blocking on each asynchronous
 * WebApiConnection call so that callers stay synchronous.
 */
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Database.WebDbCast
{
    /// <summary>
    /// Arquivos guardados na Web API (/storage), pela conexão do banco.
    /// </summary>
    public class Storage : IStorage
    {
        private readonly WebApiConnection _connection;

        public Storage(WebApiConnection connection)
        {
            _connection = connection;
        }

        public void UploadObject(string filename, string contentType, Stream stream)
        {
            // Rewinds first so that a stream that was just written is uploaded from its start;
            // this needs a seekable stream.
            stream.Seek(0, SeekOrigin.Begin);
            _connection.UploadStorageObject(filename, contentType, stream).GetAwaiter().GetResult();
        }

        public void DownloadObject(string path, Stream file)
        {
            // The whole object is loaded into memory and then written at the target stream's
            // current position, which is not rewound.
            var bytes = _connection.DownloadStorageObject(path).GetAwaiter().GetResult();
            file.Write(bytes, 0, bytes.Length);
        }

        public void RemoveObject(string path)
        {
            _connection.RemoveStorageObject(path).GetAwaiter().GetResult();
        }
    }
}
