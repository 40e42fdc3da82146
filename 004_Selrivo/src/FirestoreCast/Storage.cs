/*
 * Adapts a Cloud Storage client to IStorage: each call forwards the object name and stream to the
 * client together with the bucket from SelrivoFirebase.ServerName.
 */
using Google.Cloud.Storage.V1;
using Selrivo.Core.Commom;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;

namespace FirestoreCast {
    /// <summary>
    /// Every operation targets the bucket named by SelrivoFirebase.ServerName, so debug and release
    /// use different buckets.
    /// </summary>
    internal class Storage : IStorage
    {
        private Google.Cloud.Storage.V1.StorageClient storage;

        public Storage(Google.Cloud.Storage.V1.StorageClient storage){
            this.storage = storage;
        }
        public void DownloadObject(string path, Stream file)
        {
            // The object's bytes are written into the caller's stream, which this method does not
            // dispose.
            this.storage.DownloadObject(SelrivoFirebase.Instance.ServerName, path, file);
        }

        public void UploadObject(string filename, string contentType, Stream stream)
        {
            this.storage.UploadObject(SelrivoFirebase.Instance.ServerName, filename, contentType, stream); 
        }

        public void RemoveObject(string path)
        {
            // The object name is the same name that UploadObject used.
            this.storage.DeleteObject(SelrivoFirebase.Instance.ServerName, path); 
        }
    }
}
