// Substituto do serviço de nuvem Google Cloud Firestore (o pacote NuGet Google.Cloud.Firestore não é servido aqui).
// É um armazém de documentos em memória, um por projectId no processo: coleções, documentos em caminhos aninhados,
// consultas (WhereEqualTo, OrderBy, StartAt/EndAt) e ouvintes que recebem um snapshot a cada mudança.
// Só os membros que o 004 (FirestoreCast, SelrivoFirebase, SelrivoFirestoreDb) chama.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace Google.Cloud.Firestore;

public sealed class FirestoreDb
{
    private static readonly ConcurrentDictionary<string, FirestoreDb> _databases = new();
    internal readonly object Lock = new();
    internal readonly Dictionary<string, Dictionary<string, object>> Documents = new();
    internal readonly List<FirestoreChangeListener> Listeners = new();
    internal string Root { get; }

    private FirestoreDb(string projectId) => Root = $"projects/{projectId}/databases/(default)/documents";

    /// <summary>
    /// The same project id always returns the same instance. Its documents live only in this
    /// process's memory, unlike Firestore, whose data is kept by the cloud service and outlives the
    /// process.
    /// </summary>
    public static FirestoreDb Create(string projectId) => _databases.GetOrAdd(projectId, id => new FirestoreDb(id));

    public CollectionReference Collection(string path) => new(this, path.Trim('/'));

    public DocumentReference Document(string path) => new(this, path.Trim('/'));

    public IAsyncEnumerable<CollectionReference> ListRootCollectionsAsync() => ListCollections("");

    // Coleções logo abaixo do prefixo (vazio = raiz), deduzidas dos caminhos dos documentos gravados.
    internal IAsyncEnumerable<CollectionReference> ListCollections(string prefix)
    {
        lock (Lock)
            return Documents.Keys.Where(path => path.StartsWith(prefix)).Select(path => path[prefix.Length..].Split('/')[0])
                .Distinct().Select(name => Collection(prefix + name)).ToList().ToAsyncEnumerable();
    }

    // Grava (ou apaga, com data nulo) e avisa todos os ouvintes, que comparam o novo resultado com o último entregue.
    internal Task<WriteResult> Write(string path, Dictionary<string, object>? data)
    {
        FirestoreChangeListener[] listeners;
        lock (Lock)
        {
            if (data == null) Documents.Remove(path); else Documents[path] = data;
            listeners = [.. Listeners];
        }
        foreach (var listener in listeners) listener.Notify();
        return Task.FromResult(new WriteResult());
    }

    // Converte para os tipos guardados pelo Firestore: long, double, string, bool, listas e mapas; classes viram mapas
    // ([FirestoreData] só com as propriedades [FirestoreProperty]). Sempre devolve cópia nova.
    internal static object? Normalize(object? value) => value switch
    {
        null or string or bool or DateTime => value,
        Enum or int or long or short or byte or sbyte or uint or ushort or ulong => Convert.ToInt64(value),
        float or double or decimal => Convert.ToDouble(value),
        IDictionary map => map.Keys.Cast<object>().ToDictionary(key => key.ToString()!, key => Normalize(map[key])),
        IEnumerable list => list.Cast<object>().Select(Normalize).ToList(),
        _ => value.GetType().GetProperties().Where(property => property.CanRead && property.GetIndexParameters().Length == 0
                && (value.GetType().GetCustomAttribute<FirestoreDataAttribute>() == null || property.GetCustomAttribute<FirestorePropertyAttribute>() != null))
            .ToDictionary(property => property.GetCustomAttribute<FirestorePropertyAttribute>()?.Name ?? property.Name, property => Normalize(property.GetValue(value)))
    };

    // Ordem de tipos do Firestore: nulo < bool < número < data < texto < demais (listas e mapas comparados pelo JSON).
    internal static int Compare(object? left, object? right)
    {
        // Arrays and maps share one rank here and are ordered by their JSON text. Firestore
        // instead places arrays before maps and compares their contents element by element.
        int rank(object? value) => value switch { null => 0, bool => 1, long or double => 2, DateTime => 3, string => 4, _ => 5 };
        if (rank(left) != rank(right)) return rank(left).CompareTo(rank(right));
        return left switch
        {
            null => 0,
            bool flag => flag.CompareTo((bool)right!),
            long or double => Convert.ToDouble(left).CompareTo(Convert.ToDouble(right)),
            DateTime date => date.CompareTo((DateTime)right!),
            string text => string.CompareOrdinal(text, (string)right!),
            _ => string.CompareOrdinal(JsonSerializer.Serialize(left), JsonSerializer.Serialize(right))
        };
    }
}

public sealed class FieldPath
{
    public static FieldPath DocumentId { get; } = new("__name__");
    internal string Name { get; }
    private FieldPath(string name) => Name = name;
}

/// <summary>
/// Carries no data in this stub, unlike Firestore's WriteResult, which exposes the update time of
/// the write.
/// </summary>
public sealed class WriteResult
{
    internal WriteResult() { }
}

public class Query
{
    internal readonly FirestoreDb Db;
    internal readonly string CollectionPath;
    private List<(string Field, object? Value)> _filters = new();
    private List<(string Field, bool Descending)> _orders = new();
    private object?[]? _startAt, _endAt;

    internal Query(FirestoreDb db, string collectionPath) { Db = db; CollectionPath = collectionPath; }

    private Query With(Action<Query> change)
    {
        var query = new Query(Db, CollectionPath) { _filters = [.. _filters], _orders = [.. _orders], _startAt = _startAt, _endAt = _endAt };
        change(query);
        return query;
    }

    public Query WhereEqualTo(string fieldPath, object value) => With(query => query._filters.Add((fieldPath, FirestoreDb.Normalize(value))));
    public Query OrderBy(string fieldPath) => fieldPath == null ? throw new ArgumentNullException(nameof(fieldPath)) : With(query => query._orders.Add((fieldPath, false)));
    public Query OrderBy(FieldPath fieldPath) => OrderBy(fieldPath.Name);
    public Query OrderByDescending(string fieldPath) => fieldPath == null ? throw new ArgumentNullException(nameof(fieldPath)) : With(query => query._orders.Add((fieldPath, true)));
    public Query OrderByDescending(FieldPath fieldPath) => OrderByDescending(fieldPath.Name);
    // Os valores do cursor casam, em ordem, com os campos de OrderBy.
    public Query StartAt(params object[] fieldValues) => With(query => query._startAt = fieldValues.Select(FirestoreDb.Normalize).ToArray());
    public Query EndAt(params object[] fieldValues) => With(query => query._endAt = fieldValues.Select(FirestoreDb.Normalize).ToArray());

    public Task<QuerySnapshot> GetSnapshotAsync() => Task.FromResult(Run());

    public FirestoreChangeListener Listen(Action<QuerySnapshot> callback) => new(Db, () => { var snapshot = Run(); return (snapshot.Signature, () => callback(snapshot)); });

    private int CompareToCursor(DocumentSnapshot document, object?[] cursor)
    {
        for (int i = 0; i < cursor.Length; i++)
        {
            document.TryGet(_orders[i].Field, out var value);
            var result = FirestoreDb.Compare(value, cursor[i]) * (_orders[i].Descending ? -1 : 1);
            if (result != 0) return result;
        }
        return 0;
    }

    // Documentos diretos da coleção; OrderBy exclui quem não tem o campo, e o id desempata no fim.
    private QuerySnapshot Run()
    {
        List<DocumentSnapshot> documents;
        lock (Db.Lock)
            documents = Db.Documents.Where(pair => pair.Key.StartsWith(CollectionPath + "/") && pair.Key.IndexOf('/', CollectionPath.Length + 1) < 0)
                .Select(pair => new DocumentSnapshot(pair.Key[(CollectionPath.Length + 1)..], pair.Value)).ToList();
        documents = documents.Where(document => _filters.All(filter => document.TryGet(filter.Field, out var value) && FirestoreDb.Compare(value, filter.Value) == 0)
            && _orders.All(order => document.TryGet(order.Field, out _))
            && (_startAt == null || CompareToCursor(document, _startAt) >= 0) && (_endAt == null || CompareToCursor(document, _endAt) <= 0)).ToList();
        var orders = _orders.Append(("__name__", _orders.LastOrDefault().Descending)).ToList();
        documents.Sort((left, right) =>
        {
            foreach (var (field, descending) in orders)
            {
                left.TryGet(field, out var leftValue);
                right.TryGet(field, out var rightValue);
                var result = FirestoreDb.Compare(leftValue, rightValue) * (descending ? -1 : 1);
                if (result != 0) return result;
            }
            return 0;
        });
        return new QuerySnapshot(documents);
    }
}

public sealed class CollectionReference : Query
{
    internal CollectionReference(FirestoreDb db, string path) : base(db, path) { }
    public string Id => CollectionPath[(CollectionPath.LastIndexOf('/') + 1)..];
    public string Path => $"{Db.Root}/{CollectionPath}";
    public DocumentReference Document(string path) => new(Db, $"{CollectionPath}/{path.Trim('/')}");
}

public sealed class DocumentReference
{
    private readonly FirestoreDb _db;
    private readonly string _path;

    internal DocumentReference(FirestoreDb db, string path) { _db = db; _path = path; }

    public string Path => $"{_db.Root}/{_path}";
    public CollectionReference Collection(string path) => new(_db, $"{_path}/{path.Trim('/')}");
    /// <summary>
    /// Through Normalize, a class without [FirestoreData] is stored with all its readable
    /// properties here. Firestore accepts only anonymous types or classes marked [FirestoreData].
    /// </summary>
    public Task<WriteResult> SetAsync(object documentData) => _db.Write(_path, (Dictionary<string, object>)FirestoreDb.Normalize(documentData)!);
    public Task<WriteResult> DeleteAsync() => _db.Write(_path, null);
    public Task<DocumentSnapshot> GetSnapshotAsync() => Task.FromResult(Read());
    public IAsyncEnumerable<CollectionReference> ListCollectionsAsync() => _db.ListCollections(_path + "/");
    public FirestoreChangeListener Listen(Action<DocumentSnapshot> callback) => new(_db, () => { var snapshot = Read(); return (snapshot.Signature, () => callback(snapshot)); });

    private DocumentSnapshot Read()
    {
        lock (_db.Lock) return new DocumentSnapshot(_path[(_path.LastIndexOf('/') + 1)..], _db.Documents.GetValueOrDefault(_path));
    }
}

public sealed class DocumentSnapshot
{
    private readonly Dictionary<string, object>? _data;

    internal DocumentSnapshot(string id, Dictionary<string, object>? data) { Id = id; _data = data; }

    public string Id { get; }
    public bool Exists => _data != null;
    public Dictionary<string, object>? ToDictionary() => (Dictionary<string, object>?)FirestoreDb.Normalize(_data);

    // Aceita caminho com pontos ("a.b"); converte pelo JSON quando o tipo guardado não é T (ex.: long -> int, mapa -> classe).
    public T GetValue<T>(string path)
    {
        if (!TryGet(path, out var value)) throw new InvalidOperationException($"Campo {path} não existe no documento {Id}");
        var copy = FirestoreDb.Normalize(value);
        return copy is T result ? result : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(copy), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    internal bool TryGet(string path, out object? value)
    {
        value = path == "__name__" ? Id : _data;
        if (path == "__name__") return true;
        foreach (var part in path.Split('.'))
            if (value is not Dictionary<string, object> map || !map.TryGetValue(part, out value)) return false;
        return true;
    }

    internal string Signature => JsonSerializer.Serialize(new object?[] { Id, _data });
}

public sealed class QuerySnapshot : IEnumerable<DocumentSnapshot>
{
    internal QuerySnapshot(List<DocumentSnapshot> documents) => Documents = documents;
    public IReadOnlyList<DocumentSnapshot> Documents { get; }
    public int Count => Documents.Count;
    public IEnumerator<DocumentSnapshot> GetEnumerator() => Documents.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    internal string Signature => JsonSerializer.Serialize(Documents.Select(document => document.Signature));
}

// Entrega o primeiro snapshot e depois um novo a cada mudança do resultado, em ordem e fora da thread que gravou.
public sealed class FirestoreChangeListener
{
    private readonly FirestoreDb _db;
    private readonly Func<(string Signature, Action Deliver)> _read;
    private Task _tail = Task.CompletedTask;
    private string? _lastSignature;
    private volatile bool _stopped;

    internal FirestoreChangeListener(FirestoreDb db, Func<(string, Action)> read)
    {
        _db = db;
        _read = read;
        lock (db.Lock) db.Listeners.Add(this);
        Notify();
    }

    internal void Notify()
    {
        lock (this)
            _tail = _tail.ContinueWith(_ =>
            {
                if (_stopped) return;
                var (signature, deliver) = _read();
                if (signature == _lastSignature) return;
                _lastSignature = signature;
                deliver();
            }, TaskScheduler.Default);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopped = true;
        lock (_db.Lock) _db.Listeners.Remove(this);
        lock (this) return _tail;
    }
}
