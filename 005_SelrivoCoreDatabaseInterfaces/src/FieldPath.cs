/*
 * Defines an abstract field path that can be compared and checked for equality, where each
 * subclass supplies ordering, equality and hashing. It also provides one shared path that stands
 * for the document id.
 */
using System;

namespace Selrivo.Core.DatabaseInterfaces;

public abstract class FieldPath : IEquatable<FieldPath>, IComparable<FieldPath>
{
    public abstract int CompareTo(FieldPath other);
    public abstract override bool Equals(object obj);
    public abstract bool Equals(FieldPath other);
    public abstract override int GetHashCode();

    public static FieldPath DocumentId { get; } = new DocumentIdFieldPath();

    /// <summary>
    /// The id of the document itself; only the shared instance is equal to it.
    /// </summary>
    private sealed class DocumentIdFieldPath : FieldPath
    {
        /// <summary>
        /// Returns -1 for every other path, null included, so this path sorts first when compared
        /// from its own side. Its constant hash of 0 fits reference equality, because only one
        /// instance is ever created.
        /// </summary>
        public override int CompareTo(FieldPath other) => ReferenceEquals(this, other) ? 0 : -1;
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override bool Equals(FieldPath other) => ReferenceEquals(this, other);
        public override int GetHashCode() => 0;
    }
}
