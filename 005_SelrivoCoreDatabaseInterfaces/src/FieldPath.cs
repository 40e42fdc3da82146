using System;

namespace Selrivo.Core.DatabaseInterfaces;

/// <summary>
/// Field paths must order and hash consistently, so subclasses implement comparison and both
/// equality overloads together.
/// </summary>
public abstract class FieldPath : IEquatable<FieldPath>, IComparable<FieldPath>
{
    public abstract int CompareTo(FieldPath other);
    public abstract override bool Equals(object obj);
    public abstract bool Equals(FieldPath other);
    public abstract override int GetHashCode();

    public static FieldPath DocumentId { get; }
}
