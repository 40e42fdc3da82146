/*
 * Wraps one BsonDocument, or null for a missing or removed document, and exposes typed reads of
 * its fields. With null, Exists is false, Id is empty, RawData is null and ToDictionary is empty.
 * GetValue<T> supports a fixed list of target types: a missing key yields an empty or zero
 * default, a present value is converted per type, and conversion errors surface as
 * InvalidOperationException. GetValueAntesdaIA covers similar types, but its missing-key handling
 * differs per type and it reports every failure as NotImplementedException.
 */
using MongoDB.Bson;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Selrivo.Core.Database.MongoCast
{
  public class DocumentSnapshot : DatabaseInterfaces.IDocumentSnapshot
  {
    private BsonDocument _bsonDoc;

    public DocumentSnapshot(BsonDocument bsonDoc)
    {
      _bsonDoc = bsonDoc;
    }

    public string Id
    {
      get
      {
        if (_bsonDoc == null) return string.Empty;
        // An explicit id field wins; otherwise the text after the last '#' in _id is used, e.g.
        // "users#42" gives "42", and an _id without '#' is returned whole.
        if (_bsonDoc.Contains("id")) return _bsonDoc["id"].ToString();
        return _bsonDoc["_id"].ToString().Split("#").Last();
      }
    }

    public bool Exists
    {
      get
      {
        return _bsonDoc != null;
      }
    }

    public object RawData
    {
      get
      {
        if (_bsonDoc == null) return null;
        // Converts nested BSON values into plain .NET objects.
        return _bsonDoc.ToDictionary();
      }
    }

    public bool Contains(string key)
    {
      if (_bsonDoc == null)
        return false;

      if (_bsonDoc.TryGetValue(key, out _))
        return true;

      return false;
    }

    public T GetValue<T>(string key)
    {
      if (_bsonDoc == null || !_bsonDoc.TryGetValue(key, out var value))
      {
        // Also taken when the snapshot has no document. bool? and object default to null; a type
        // not listed here throws KeyNotFoundException.
        if (typeof(T) == typeof(string)) return (T)(object)string.Empty;
        if (typeof(T) == typeof(long)) return (T)(object)0L;
        if (typeof(T) == typeof(int)) return (T)(object)0;
        if (typeof(T) == typeof(bool)) return (T)(object)false;
        if (typeof(T) == typeof(bool?)) return default; // null
        if (typeof(T) == typeof(string[])) return (T)(object)new string[0];
        if (typeof(T) == typeof(long[])) return (T)(object)new long[0];
        if (typeof(T) == typeof(List<int>)) return (T)(object)new List<int>();
        if (typeof(T) == typeof(List<object>)) return (T)(object)new List<object>();
        if (typeof(T) == typeof(object[])) return (T)(object)new object[0];
        if (typeof(T) == typeof(object)) return default;

        throw new KeyNotFoundException($"Chave '{key}' não encontrada no BSON.");
      }

      try
      {
        // A BSON null becomes an empty string; any other value, numbers included, uses its text
        // form.
        if (typeof(T) == typeof(string))
          return (T)(object)(value.IsBsonNull ? string.Empty : value.ToString());

        // long, int and bool succeed only on an exact BSON type match, e.g. an Int32 5 read as
        // long falls through to the InvalidCastException below.
        if (typeof(T) == typeof(long) && value.IsInt64)
          return (T)(object)value.AsInt64;

        if (typeof(T) == typeof(int) && value.IsInt32)
          return (T)(object)value.AsInt32;

        if (typeof(T) == typeof(bool) && value.IsBoolean)
          return (T)(object)value.AsBoolean;

        // A present non-boolean value yields null instead of throwing.
        if (typeof(T) == typeof(bool?))
          return (T)(object)(value.IsBoolean ? (bool?)value.AsBoolean : null);

        if (typeof(T) == typeof(string[]))
          return (T)(object)value.AsBsonArray.Select(x => x.ToString()).ToArray();

        // Elements are parsed from their text, so a string element "7" becomes 7; non-numeric text
        // or a non-array value throws and is rewrapped below.
        if (typeof(T) == typeof(long[]))
          return (T)(object)value.AsBsonArray.Select(x => long.Parse(x.ToString())).ToArray();

        if (typeof(T) == typeof(List<int>))
          return (T)(object)value.AsBsonArray.Select(x => int.Parse(x.ToString())).ToList();

        // Elements stay as BsonValue objects and are not converted.
        if (typeof(T) == typeof(List<object>))
          return (T)(object)value.AsBsonArray.ToList<object>();

        if (typeof(T) == typeof(object[]))
          return (T)(object)value.AsBsonArray.ToArray();

        if (typeof(T) == typeof(object))
        {
          // Sub-documents become dictionaries; every other value uses its raw .NET value.
          if (value.IsBsonDocument)
            return (T)(object)value.AsBsonDocument.ToDictionary();
          else
            return (T)(object)value.RawValue;
        }
      }
      catch (Exception ex)
      {
        // Carries the field and type name; the original exception is kept as the inner exception.
        throw new InvalidOperationException($"Erro ao converter o campo '{key}' para o tipo {typeof(T).Name}: {ex.Message}", ex);
      }

      // Reached for unsupported types and for present values whose BSON type does not match long,
      // int or bool.
      throw new InvalidCastException($"Conversão não suportada para o tipo: {typeof(T).FullName}");
    }

    /// <summary>
    /// string, array and object reads use GetValue, which throws on a missing key, while long, int
    /// and bool fall back to 0 or false. A null document or any exception ends in the
    /// NotImplementedException at the bottom.
    /// </summary>
    public T GetValueAntesdaIA<T>(string key)
    {
      try
      {
        if (typeof(T) == typeof(string))
        {
          return (T)(object)_bsonDoc.GetValue(key)
              .ToString();
        }

        if (typeof(T) == typeof(long))
        {
          if (_bsonDoc.TryGetValue(key, out var value) && value.IsInt64)
            return (T)(object)value.AsInt64;
          return (T)(object)0L;
        }

        if (typeof(T) == typeof(int))
        {
          if (_bsonDoc.TryGetValue(key, out var value) && value.IsInt32)
            return (T)(object)value.AsInt32;
          return (T)(object)0;
        }

        if (typeof(T) == typeof(bool))
        {
          if (_bsonDoc.TryGetValue(key, out var value) && value.IsBoolean)
            return (T)(object)value.AsBoolean;
          return (T)(object)false;
        }

        if (typeof(T) == typeof(string[]))
        {
          return (T)(object)_bsonDoc
              .GetValue(key)
              .AsBsonArray.Select(x => x.ToString())
              .ToArray();
        }
        if (typeof(T) == typeof(long[]))
        {
          return (T)(object)_bsonDoc
              .GetValue(key)
              .AsBsonArray.Select(x => long.Parse(x.ToString()))
              .ToArray();
        }

        if (typeof(T) == typeof(object))
        {
          // Checks the raw value first and a sub-document second; a value with neither throws.
          if (_bsonDoc.GetValue(key).RawValue != null)
            return (T)(object)_bsonDoc.GetValue(key).RawValue;
          if (_bsonDoc.GetValue(key) is BsonDocument)
            return (T)(object)((BsonDocument)_bsonDoc.GetValue(key))
              .ToDictionary();
          throw new Exception();
        }

        if(typeof(T) == typeof(bool?))
        {
          // A missing key yields null, but a present non-boolean value throws in AsBoolean.
          if (_bsonDoc.Contains(key))
            return (T)(object)_bsonDoc.GetValue(key).AsBoolean;

          return default;
        }

        if (typeof(T) == typeof(List<int>))
        {
          return (T)(object)new List<int>(_bsonDoc.GetValue(key).AsBsonArray
              .Select(x => int.Parse(x.ToString()))
              .ToArray());
        }

        

        if (typeof(T) == typeof(List<object>))
        {
          return (T)(object)new List<object>(_bsonDoc.GetValue(key).AsBsonArray);
        }

        if (typeof(T) == typeof(object[]))
        {
          return (T)(object)_bsonDoc.GetValue(key).AsBsonArray.ToArray();
        }
      }
      catch (Exception)
      {

      }
      // Also reached for any type not handled above.
      throw new NotImplementedException();
    }

    /// <summary>
    /// A null document yields an empty, writable dictionary rather than null.
    /// </summary>
    public IDictionary<string, object> ToDictionary()
    {
      if (_bsonDoc == null)
        return new Dictionary<string, object>();

      return _bsonDoc.ToDictionary();
    }
  }
}
