/*
 * A plain entry returned by prefix listings, pairing an object path with its size in bytes.
 */
namespace Selrivo.Core.DatabaseInterfaces;

public class StorageObject
{
    public string Path { get; set; }
    public long SizeBytes { get; set; }
}
