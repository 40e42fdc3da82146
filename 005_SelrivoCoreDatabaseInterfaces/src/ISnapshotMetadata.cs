/*
 * Two interfaces with the same pending-write and cache flags. Both compare through IsEqual against
 * an ISnapshotMetadata.
 */
namespace Selrivo.Core.DatabaseInterfaces;

public interface ISnapshotMetadata
{
    bool HasPendingWrites { get; }

    bool FromCache { get; }

    bool IsEqual(ISnapshotMetadata other);
}

public interface ISnapshotMetadata1
{
    bool FromCache { get; }

    bool HasPendingWrites { get; }

    bool IsEqual(ISnapshotMetadata other);
}
