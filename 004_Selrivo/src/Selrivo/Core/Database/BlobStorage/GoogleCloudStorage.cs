/*
 * Stores blobs as objects in one Google Cloud Storage bucket through a StorageClient created once
 * in the constructor, and passes object names through unchanged. A download of a missing object is
 * turned into FileNotFoundException, so callers can treat a not-found object the same way as with
 * the file-system store.
 */
using Google;
using Google.Cloud.Storage.V1;
using Google.Apis.Storage.v1.Data;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Selrivo.Core.Database.BlobStorage
{
    /// <summary>
    /// Armazenamento em disco - Google Cloud Storage.
    /// </summary>
    public class GoogleCloudStorage : IStorage, IStorageListing
    {
        private readonly StorageClient _storage;
        private readonly string _bucket;

        /// <summary>
        /// Cria o cliente de storage do GCS.
        /// </summary>
        /// <param name="bucket">Bucket no Google Cloud.</param>
        /// <param name="credentialsPath">Caminho do JSON da service account. Se informado, e usado em vez das
        /// credenciais da aplicacao. Se nulo, segue a cadeia padrao do GoogleCredential.</param>
        public GoogleCloudStorage(string bucket, string credentialsPath = null)
        {
            // A blank bucket fails fast, before any client is created.
            if (string.IsNullOrWhiteSpace(bucket))
            {
                throw new ArgumentException("Bucket do Google Cloud Storage nao configurado.", nameof(bucket));
            }

            if (!string.IsNullOrWhiteSpace(credentialsPath))
            {
                // StorageClient.Create reads the default credentials, so the variable must be set
                // before it. The variable is process-wide and also applies to later clients that
                // use default credentials.
                Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", credentialsPath);
            }

            _bucket = bucket;
            _storage = StorageClient.Create();
        }

        public void UploadObject(string filename, string contentType, Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            _storage.UploadObject(_bucket, filename, contentType, stream);
        }

        public void DownloadObject(string path, Stream file)
        {
            try
            {
                _storage.DownloadObject(_bucket, path, file);
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 is translated, and the original exception is kept as the inner
                // exception; other API errors propagate unchanged.
                throw new FileNotFoundException("No such object: " + path, path, ex);
            }
        }

        public void RemoveObject(string path)
        {
            _storage.DeleteObject(_bucket, path);
        }

        public IEnumerable<string> ListObjects(string prefix)
        {
            // The client pages through results as the sequence is enumerated, so each enumeration
            // queries the bucket again.
            return _storage.ListObjects(_bucket, prefix).Select(x => x.Name);
        }

        public IEnumerable<StorageObject> ListObjectsWithSize(string prefix)
        {
            // Size is a nullable unsigned value; an object without a size is reported as 0.
            return _storage.ListObjects(_bucket, prefix)
                .Select(o => new StorageObject { Path = o.Name, SizeBytes = (long)(o.Size ?? 0UL) });
        }
    }
}
