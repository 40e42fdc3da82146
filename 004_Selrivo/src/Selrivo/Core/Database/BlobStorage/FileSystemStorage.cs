/*
 * Stores blobs as files under a root folder, by default a "cloud" folder inside the application
 * folder. Each public method maps the slash-separated object name through BuildPath, which
 * resolves it under the root and rejects anything that lands outside. Metadata, when given, goes
 * to a sibling file with a ".meta" suffix holding one tab-separated key/value pair per line.
 * Listings hide these files, and GetMetadata reads them back. ListObjectsWithSize reuses
 * ListObjects and stats each name it returns.
 */
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Commom;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selrivo.Core.Database.BlobStorage
{
    /// <summary>
    /// Armazenamento em disco - pasta do aplicativo.
    /// </summary>
    public class FileSystemStorage : IStorage, IStorageListing, IStorageMetadata
    {
        private readonly string _rootFolder;

        public FileSystemStorage(string rootFolder = null)
        {
            // A null, empty or whitespace root falls back to the application folder's "cloud"
            // subfolder.
            _rootFolder = string.IsNullOrWhiteSpace(rootFolder)
                ? Path.Combine(SingletonPattern<LanlaRiaConfig>.Instance.ApplicationFolder, "cloud")
                : rootFolder;
        }

        public void UploadObject(string filename, string contentType, Stream stream)
        {
            var filePath = BuildPath(filename);

            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Rewinds a seekable stream so one that was already read is still stored whole; a
            // non-seekable stream is copied from its current position.
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            // FileMode.Create truncates an existing file, so this overload always overwrites.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fileStream);
            }
        }

        public void DownloadObject(string path, Stream file)
        {
            var filePath = BuildPath(path);
            // A missing file is reported as FileNotFoundException, the same exception the other
            // stores raise for a missing object.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("No such object: " + path, filePath);
            }

            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                fileStream.CopyTo(file);
            }
        }

        public void RemoveObject(string path)
        {
            // File.Delete does not throw for a missing file, and any other error, including
            // BuildPath rejecting the path, is swallowed by the empty catch, so this method never
            // throws.
            try
            {
                File.Delete(BuildPath(path));
            }
            catch
            {
                //nada
            }
        }

        public IEnumerable<string> ListObjects(string prefix)
        {
            // Resolved to a full path so that Substring(root.Length) strips exactly the root: with
            // root /data/cloud, the file /data/cloud/a/b.txt becomes "a/b.txt".
            var root = Path.GetFullPath(_rootFolder);
            if (!Directory.Exists(root))
            {
                return Enumerable.Empty<string>();
            }

            // Names are converted to '/' before filtering, so prefixes must use '/'. ".meta" files
            // are dropped case-insensitively, and the prefix match is ordinal. ToList reads the
            // whole tree at once.
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar)
                              .Replace(Path.DirectorySeparatorChar, '/'))
                .Where(name => !name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Where(name => string.IsNullOrEmpty(prefix) || name.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();
        }

        public IEnumerable<StorageObject> ListObjectsWithSize(string prefix)
        {
            var root = Path.GetFullPath(_rootFolder);
            foreach (var path in ListObjects(prefix))
            {
                long size;
                try
                {
                    // Converts the name back to native separators; a file that vanished or cannot
                    // be read after listing is reported with size 0.
                    size = new FileInfo(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar))).Length;
                }
                catch
                {
                    size = 0;
                }

                // Sizes are read lazily as the caller enumerates.
                yield return new StorageObject { Path = path, SizeBytes = size };
            }
        }

        // Sobrescrever arquivo substitui o binario; as metas extras (arquivo ".meta") nao sao apagadas.
        public void UploadObject(string filename, string contentType, Stream stream, IReadOnlyDictionary<string, string> metadata, bool overwrite)
        {
            var finalPath = BuildPath(filename);
            // When overwrite is false, an existing object raises StorageObjectExistsException
            // before anything is written.
            if (!overwrite && File.Exists(finalPath))
            {
                throw new StorageObjectExistsException(filename);
            }

            UploadObject(filename, contentType, stream);

            if (metadata == null || metadata.Count == 0)
            {
                return;
            }

            var lines = new List<string>();
            foreach (var pair in metadata)
            {
                lines.Add(pair.Key + "\t" + pair.Value);
            }

            File.WriteAllLines(MetadataPath(finalPath), lines);
        }

        public IReadOnlyDictionary<string, string> GetMetadata(string path)
        {
            var finalPath = BuildPath(path);
            if (!File.Exists(finalPath))
            {
                throw new FileNotFoundException("No such object: " + path, finalPath);
            }

            var metadata = new Dictionary<string, string>();
            var metaPath = MetadataPath(finalPath);
            if (File.Exists(metaPath))
            {
                foreach (var line in File.ReadAllLines(metaPath))
                {
                    var parts = line.Split('\t');
                    // Only lines with exactly two parts are kept, so a key or value containing a
                    // tab is dropped on read. A repeated key keeps its last value.
                    if (parts.Length == 2)
                    {
                        metadata[parts[0]] = parts[1];
                    }
                }
            }

            return metadata;
        }

        private static string MetadataPath(string finalPath)
        {
            return finalPath + ".meta";
        }

        private string BuildPath(string path)
        {
            // With root /data/cloud, "a/b.txt" resolves to /data/cloud/a/b.txt, while "../x"
            // resolves to /data/x and is rejected. The comparison ignores case.
            var relative = path.Replace('/', Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(_rootFolder, relative));
            // The prefix ends in a separator, so a sibling folder whose name starts with the root
            // name does not pass.
            if (!full.StartsWith(Path.GetFullPath(_rootFolder + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path fora da pasta de armazenamento: " + path);
            }

            return full;
        }
    }
}
