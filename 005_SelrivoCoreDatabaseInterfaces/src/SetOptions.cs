using System.Collections.Generic;

namespace Selrivo.Core.DatabaseInterfaces
{
    /// <summary>
    /// Describes how a write treats existing fields: full overwrite, merge all, or merge only
    /// masked fields.
    /// </summary>
    public abstract class SetOptions
    {
        public abstract SetOptions MergeFields(params string[] fieldMask);
        public abstract SetOptions MergeFields(params FieldPath[] fieldMask);

        public static SetOptions Overwrite { get; }
        public static SetOptions MergeAll { get; }

        public bool Merge { get; }
        /// <summary>
        /// Lists the fields a masked merge may touch; other fields stay as stored.
        /// </summary>
        public IReadOnlyList<FieldPath> FieldMask { get; }
    }
}
