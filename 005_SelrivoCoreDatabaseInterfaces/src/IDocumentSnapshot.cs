/*
 * A read view of one document: its id, whether it exists, its raw data, typed lookup by key, and a
 * dictionary form.
 */
using System.Collections.Generic;

namespace Selrivo.Core.DatabaseInterfaces;

public interface IDocumentSnapshot
{
    string Id { get; }
    bool Exists { get; }
    object RawData { get; }

    T GetValue<T>(string key);

    bool Contains(string key);

    IDictionary<string, object> ToDictionary();
}
