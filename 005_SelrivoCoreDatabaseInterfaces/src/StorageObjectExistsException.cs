/*
 * An IOException for an object that already exists and may not be overwritten. It keeps the path
 * both in its message and in Path.
 */
using System.IO;

namespace Selrivo.Core.DatabaseInterfaces;

public class StorageObjectExistsException : IOException
{
    public StorageObjectExistsException(string path) : base($"O objeto ja existe e nao pode ser sobrescrito: {path}")
    {
        Path = path;
    }

    public string Path { get; }
}
