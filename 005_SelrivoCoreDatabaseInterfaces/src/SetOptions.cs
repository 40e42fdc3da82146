/*
 * Describes how a document write treats existing data, as a merge flag and an optional mask of
 * FieldPath values. Overwrite (no merge) and MergeAll (merge) are shared presets, both with a null
 * mask. MergeFields builds masked variants from them.
 */
using System.Collections.Generic;

namespace Selrivo.Core.DatabaseInterfaces
{
    public abstract class SetOptions
    {
        public abstract SetOptions MergeFields(params string[] fieldMask);
        public abstract SetOptions MergeFields(params FieldPath[] fieldMask);

        public static SetOptions Overwrite { get; } = new Preset(false, null);
        public static SetOptions MergeAll { get; } = new Preset(true, null);

        protected SetOptions(bool merge = false, IReadOnlyList<FieldPath> fieldMask = null)
        {
            Merge = merge;
            FieldMask = fieldMask;
        }

        public bool Merge { get; }
        public IReadOnlyList<FieldPath> FieldMask { get; }

        private sealed class Preset : SetOptions
        {
            public Preset(bool merge, IReadOnlyList<FieldPath> fieldMask) : base(merge, fieldMask) { }
            /// <summary>
            /// Presets support masks given as FieldPath values only; the string overload throws
            /// NotSupportedException.
            /// </summary>
            public override SetOptions MergeFields(params string[] fieldMask) => throw new System.NotSupportedException();
            /// <summary>
            /// Any preset becomes a merge with the given mask. For example,
            /// Overwrite.MergeFields(FieldPath.DocumentId) gives Merge true and a mask with one
            /// entry.
            /// </summary>
            public override SetOptions MergeFields(params FieldPath[] fieldMask) => new Preset(true, fieldMask);
        }
    }
}
