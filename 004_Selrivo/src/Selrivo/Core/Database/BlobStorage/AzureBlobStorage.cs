using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selrivo.Core.Database.BlobStorage
{
    /// <summary>
    /// Azure Blob Storage como provedor de <see cref="IStorage"/>.
    /// </summary>
    public class AzureBlobStorage : IStorage, IStorageListing, IStorageMetadata
    {
        private readonly BlobContainerClient _container;

        /// <param name="connectionString">
        /// Connection string completa do Azure Storage.
        /// </param>
        /// <param name="containerName">Nome do container dentro da conta.</param>
        public AzureBlobStorage(string connectionString, string containerName)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("ConnectionString do BlobStorage nao configurada.", nameof(connectionString));
            }
            if (string.IsNullOrWhiteSpace(containerName))
            {
                throw new ArgumentException("Container do BlobStorage nao configurado.", nameof(containerName));
            }

            // Creating the container here means the constructor makes a network call and fails
            // immediately on a bad connection string.
            _container = new BlobContainerClient(connectionString, containerName);

            // The container is created without public access, so blobs are reachable only through
            // the account credentials.
            _container.CreateIfNotExists(PublicAccessType.None);
        }

        public void UploadObject(string filename, string contentType, Stream stream)
        {
            //sem isto o Upload le a partir da posicao atual — se alguma etapa tiver
            //deixado o stream no fim, o blob sobe vazio em silencio. O contrato da
            //interface e "gravar o stream inteiro", que e exatamente o que Seek garante.
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            var blob = _container.GetBlobClient(filename);
            blob.Upload(stream, new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = contentType }
            });
        }

        /// <summary>
        /// A missing blob is reported as FileNotFoundException so callers need no Azure-specific
        /// exception handling.
        /// </summary>
        public void DownloadObject(string path, Stream file)
        {
            var blob = _container.GetBlobClient(path);
            try
            {
                blob.DownloadTo(file);
            }
            catch (RequestFailedException e) when (e.Status == 404)
            {
                throw new FileNotFoundException("No such object: " + path, path, e);
            }
        }

        public void RemoveObject(string path)
        {
            //DeleteIfExists, nao Delete: varrer um diretorio que so parcialmente existe e o caso normal.
            _container.GetBlobClient(path).DeleteIfExists();
        }

        public IEnumerable<string> ListObjects(string prefix)
        {
            // O prefixo do diretório vira parte do caminho do blob.
            // O container sozinho não tem pseudo-diretórios; eles são só nomes com "/".
            foreach (var item in _container.GetBlobs(prefix: prefix))
            {
                yield return item.Name;
            }
        }

        /// <summary>
        /// A blob listed with no content length is reported as zero bytes.
        /// </summary>
        public IEnumerable<StorageObject> ListObjectsWithSize(string prefix)
        {
            foreach (var item in _container.GetBlobs(prefix: prefix))
            {
                yield return new StorageObject
                {
                    Path = item.Name,
                    SizeBytes = item.Properties.ContentLength ?? 0
                };
            }
        }

        /// <summary>
        /// With overwrite false, an existing blob is never replaced and
        /// StorageObjectExistsException is thrown instead.
        /// </summary>
        public void UploadObject(string filename, string contentType, Stream stream,
                                 IReadOnlyDictionary<string, string> metadata, bool overwrite)
        {
            // Same rewind as the plain upload: without it the blob would be written from the
            // stream's current position.
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            var blob = _container.GetBlobClient(filename);
            var options = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = contentType },
                Metadata = metadata == null ? null : metadata.ToDictionary(x => x.Key, x => x.Value)
            };

            if (!overwrite)
            {
                //IfNoneMatch = "*" faz o Upload falhar (409/412) se o blob JA existir —
                //a checagem roda no próprio Storage, atômica, sem janela entre a
                //verificação e a escrita onde outro escritor pudesse entrar no meio.
                options.Conditions = new BlobRequestConditions { IfNoneMatch = ETag.All };
            }

            try
            {
                blob.Upload(stream, options);
            }
            catch (RequestFailedException e) when (e.Status == 409 || e.Status == 412)
            {
                throw new StorageObjectExistsException(filename);
            }
        }

        public IReadOnlyDictionary<string, string> GetMetadata(string path)
        {
            try
            {
                var props = _container.GetBlobClient(path).GetProperties();
                // Copies the metadata into a new dictionary, so the caller does not hold the SDK's
                // own collection.
                return new Dictionary<string, string>(props.Value.Metadata);
            }
            catch (RequestFailedException e) when (e.Status == 404)
            {
                throw new FileNotFoundException("No such object: " + path, path, e);
            }
        }
    }
}
