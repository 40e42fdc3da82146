/*
 * The object store is split into three interfaces: plain upload, download into a caller's stream,
 * and removal; upload with metadata and an overwrite flag, plus metadata lookup; and listing by
 * path prefix, either bare or with sizes.
 */
using System.Collections.Generic;
using System.IO;

namespace Selrivo.Core.DatabaseInterfaces;

public interface IStorage
{
    void UploadObject(string filename, string contentType, Stream stream);
    void DownloadObject(string path, Stream file);
    void RemoveObject(string path);
}

public interface IStorageMetadata
{
    void UploadObject(string filename, string contentType, Stream stream, IReadOnlyDictionary<string, string> metadata, bool overwrite);
    IReadOnlyDictionary<string, string> GetMetadata(string path);
}

public interface IStorageListing
{
    IEnumerable<string> ListObjects(string prefix);
    IEnumerable<StorageObject> ListObjectsWithSize(string prefix);
}
