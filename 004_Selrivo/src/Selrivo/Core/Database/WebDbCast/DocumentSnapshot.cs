/*
 * Wraps one document's field dictionary, which may be null, and answers existence, id and typed
 * field reads. GetValue gives missing or null fields a type-specific empty value and passes
 * present ones to Convert, which turns loosely typed stored values, such as lists of objects or
 * long numbers, into the requested type.
 */
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Selrivo.Core.Database.WebDbCast;

public class DocumentSnapshot : IDocumentSnapshot
{
    /// <summary>
    /// Not copied: Data and ToDictionary return this same dictionary, so edits made through them
    /// reach the snapshot and anyone else holding it.
    /// </summary>
    private IDictionary<string, Object> _documentData;
    public DocumentSnapshot(IDictionary<string, object> documentData)
    {
        _documentData = documentData;
    }

    /// <summary>
    /// A document counts as existing only when it has an "_id" key, so a dictionary without one
    /// reads as absent.
    /// </summary>
    public bool Exists => _documentData != null && _documentData.ContainsKey("_id");

    public IDocumentReference Ref => throw new NotImplementedException("Method not implemented. DocumentSnapshot");

    public string Id
    {
        get
        {
            // Prefers an explicit "id" field; otherwise takes the part of "_id" after the last
            // "#", so "games#42" gives "42"; with neither, the id is empty.
            if (_documentData == null)
                return string.Empty;
            if (_documentData.ContainsKey("id"))
                return _documentData["id"].ToString();
            return _documentData.TryGetValue("_id", out var key) ? key.ToString().Split("#").Last() : string.Empty;
        }
    }

    public ISnapshotMetadata Metadata => throw new NotImplementedException("Method not implemented. DocumentSnapshot");

    public object RawData => throw new NotImplementedException();

    public bool Contains(string key)
    {
        return _documentData != null && _documentData.ContainsKey(key);
    }

    public IDictionary<string, object> Data()
    {
        return _documentData;
    }

    public object Get(string fieldPath)
    {
        throw new NotImplementedException("Method not implemented. DocumentSnapshot");
    }

    public T GetValue<T>(string key)
    {
        // A missing key and a null value are treated alike.
        if (_documentData == null || !_documentData.TryGetValue(key, out var val) || val == null)
        {
            // Returns empty values for common scalars, arrays and lists so callers need no null
            // checks; any other type falls back to default(T), which is null for classes and
            // nullable types and zero for other structs.
            if (typeof(T) == typeof(string)) return (T)(object)string.Empty;
            if (typeof(T) == typeof(long)) return (T)(object)0L;
            if (typeof(T) == typeof(int)) return (T)(object)0;
            if (typeof(T) == typeof(bool)) return (T)(object)false;
            if (typeof(T) == typeof(double)) return (T)(object)0.0;

            if (typeof(T) == typeof(string[])) return (T)(object)new string[0];
            if (typeof(T) == typeof(long[])) return (T)(object)new long[0];
            if (typeof(T) == typeof(int[])) return (T)(object)new int[0];
            if (typeof(T) == typeof(List<int>)) return (T)(object)new List<int>();
            if (typeof(T) == typeof(List<long>)) return (T)(object)new List<long>();
            if (typeof(T) == typeof(List<string>)) return (T)(object)new List<string>();
            if (typeof(T) == typeof(List<object>)) return (T)(object)new List<object>();
            if (typeof(T) == typeof(object[])) return (T)(object)new object[0];
            return default(T);
        }
        return Convert<T>(val);
    }
    private static T Convert<T>(object val)
    {
        // A value already of type T is returned unchanged, as the same reference.
        if (val is T tval) return tval;

        var targetType = typeof(T);
        // Nullable targets convert through their underlying type, so a stored long 5 read as int?
        // gives 5.
        var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

        if (underlying == typeof(string))
            return (T)(object)val.ToString();
        // Sequences are converted element by element, for example a List<object> of 1L and 2L read
        // as int[] gives [1, 2]; a target type not listed here falls through to the steps below.
        if (val is IEnumerable<object> enumerable && val is not string)
        {
            var list = enumerable.ToList();

            if (targetType == typeof(object[]))
                return (T)(object)list.ToArray();
            if (targetType == typeof(List<object>))
                return (T)(object)list;
            if (targetType == typeof(string[]))
                return (T)(object)list.Select(x => x?.ToString()).ToArray();
            if (targetType == typeof(long[]))
                return (T)(object)list.Select(x => System.Convert.ToInt64(x)).ToArray();
            if (targetType == typeof(int[]))
                return (T)(object)list.Select(x => System.Convert.ToInt32(x)).ToArray();
            if (targetType == typeof(List<int>))
                return (T)(object)list.Select(x => System.Convert.ToInt32(x)).ToList();
            if (targetType == typeof(List<long>))
                return (T)(object)list.Select(x => System.Convert.ToInt64(x)).ToList();
            if (targetType == typeof(List<string>))
                return (T)(object)list.Select(x => x?.ToString()).ToList();
        }
        // Enums are built from the value's integer form, so a stored 2L gives the member whose
        // value is 2.
        if (underlying.IsEnum)
            return (T)Enum.ToObject(underlying, System.Convert.ToInt64(val));

        // Other values use invariant culture, so the string "3.5" becomes the double 3.5 whatever
        // the machine's locale; values that cannot convert throw.
        return (T)System.Convert.ChangeType(val, underlying, CultureInfo.InvariantCulture);
    }
    public bool IsEqual(IDocumentSnapshot other)
    {
        throw new NotImplementedException("Method not implemented. DocumentSnapshot");
    }

    public IDictionary<string, object> ToDictionary()
    {
        return _documentData;
    }
}
