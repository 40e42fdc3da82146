// Parte do substituto do servidor MongoDB (ver Program.cs): os comandos que o MongoDB.Driver 2.30
// envia para o MongoCast (004), sobre bancos e coleções em memória, com cursores e fluxos de
// alterações ($changeStream) para os listeners.
using MongoDB.Bson;

namespace MongoServer;

/// <summary>
/// Answers driver commands against databases, collections, cursors and change events held only in
/// memory behind one lock, so data does not outlive the process and commands run one at a time,
/// unlike a real server; CommandException carries the code sent back in an ok: 0 reply.
/// </summary>
class CommandException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

class Server
{
    class Collection
    {
        public List<BsonDocument> Docs { get; } = new();
        public List<BsonDocument> Indexes { get; } = new() { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
    }

    class Cursor
    {
        public string Ns;
        public int Connection;
        public Queue<BsonDocument> Rest;
        // Fluxo de alterações: banco, coleção, última alteração já vista e se traz o documento atual nas atualizações.
        public string Db, Coll;
        public long Seen;
        public bool UpdateLookup;
    }

    readonly object _lock = new();
    readonly Dictionary<string, Dictionary<string, Collection>> _dbs = new();
    readonly List<(long seq, string db, string coll, BsonDocument change)> _changes = new();
    readonly Dictionary<long, Cursor> _cursors = new();
    long _seq, _cursorIds;

    public BsonDocument Run(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        var db = command.GetValue("$db", "admin").AsString;
        try
        {
            lock (_lock)
            {
                // Only the commands listed here are known, and any other fails with code 59;
                // buildInfo always reports the fixed version 7.0.0 instead of a real build.
                var reply = name.ToLowerInvariant() switch
                {
                    "hello" or "ismaster" => Hello(name == "hello", connectionId),
                    "buildinfo" => new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "maxBsonObjectSize", 16 * 1024 * 1024 } },
                    "ping" or "endsessions" => new BsonDocument(),
                    "find" => Find(db, command, connectionId),
                    "getmore" => GetMore(command, connectionId),
                    "killcursors" => KillCursors(command),
                    "aggregate" => Aggregate(db, command, connectionId),
                    "count" => new BsonDocument("n", Filtered(db, command[0].AsString, command.GetValue("query", null) as BsonDocument)
                        .Skip(command.GetValue("skip", 0).ToInt32()).Take(Limit(command)).Count()),
                    "insert" => Insert(db, command),
                    "update" => Update(db, command),
                    "delete" => Delete(db, command),
                    "listcollections" => ListCollections(db, command, connectionId),
                    "listindexes" => Batch(db + "." + command[0].AsString, Get(db, command[0].AsString, false)?.Indexes
                        ?? throw new CommandException(26, "ns does not exist"), command, connectionId),
                    "createindexes" => CreateIndexes(db, command),
                    _ => throw new CommandException(59, "no such command: '" + name + "'"),
                };
                reply["ok"] = 1.0;
                return reply;
            }
        }
        catch (CommandException e)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code } };
        }
    }

    static BsonDocument Hello(bool hello, int connectionId) => new()
    {
        { hello ? "isWritablePrimary" : "ismaster", true },
        { "helloOk", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 },
        { "maxMessageSizeBytes", 48000000 },
        { "maxWriteBatchSize", 100000 },
        { "localTime", DateTime.UtcNow },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", connectionId },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false },
    };

    Collection Get(string db, string coll, bool create)
    {
        if (!_dbs.TryGetValue(db, out var colls))
        {
            if (!create) return null;
            _dbs[db] = colls = new();
        }
        if (!colls.TryGetValue(coll, out var collection) && create)
            colls[coll] = collection = new Collection();
        return collection;
    }

    IEnumerable<BsonDocument> Filtered(string db, string coll, BsonDocument filter) =>
        (Get(db, coll, false)?.Docs ?? new()).Where(x => filter == null || Matcher.Match(x, filter));

    static int Limit(BsonDocument command)
    {
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        return limit == 0 ? int.MaxValue : limit;
    }

    /// <summary>Conexão fechada: seus cursores (e fluxos de alterações) deixam de existir.</summary>
    public void Closed(int connectionId)
    {
        lock (_lock)
            foreach (var id in _cursors.Where(x => x.Value.Connection == connectionId).Select(x => x.Key).ToList())
                _cursors.Remove(id);
    }

    BsonDocument Find(string db, BsonDocument command, int connectionId)
    {
        var coll = command[0].AsString;
        var docs = Matcher.Sort(Filtered(db, coll, command.GetValue("filter", null) as BsonDocument), command.GetValue("sort", null) as BsonDocument)
            .Skip(command.GetValue("skip", 0).ToInt32()).Take(Limit(command))
            .Select(x => Matcher.Project(x, command.GetValue("projection", null) as BsonDocument).DeepClone().AsBsonDocument);
        return Batch(db + "." + coll, docs, command, connectionId);
    }

    // Primeiro lote (batchSize, senão 101 como o servidor) e o resto guardado para getMore.
    BsonDocument Batch(string ns, IEnumerable<BsonDocument> docs, BsonDocument command, int connectionId)
    {
        var rest = new Queue<BsonDocument>(docs);
        var size = command.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", command.GetValue("batchSize", 101)).ToInt32();
        // A batchSize of 0 becomes 101 here, whereas a real server returns an empty first batch
        // and leaves every result for getMore.
        var first = Take(rest, size == 0 ? 101 : size);
        long id = 0;
        if (rest.Count > 0 && !command.GetValue("singleBatch", false).ToBoolean())
            _cursors[id = ++_cursorIds] = new Cursor { Ns = ns, Connection = connectionId, Rest = rest };
        return new BsonDocument("cursor", new BsonDocument { { "firstBatch", first }, { "id", id }, { "ns", ns } });
    }

    static BsonArray Take(Queue<BsonDocument> queue, int count)
    {
        var batch = new BsonArray();
        while (queue.Count > 0 && batch.Count < count) batch.Add(queue.Dequeue());
        return batch;
    }

    BsonDocument GetMore(BsonDocument command, int connectionId)
    {
        var id = command[0].ToInt64();
        if (!_cursors.TryGetValue(id, out var cursor))
            throw new CommandException(43, "cursor id " + id + " not found");
        // O driver manda getMore por qualquer conexão do pool: o cursor fica com a última que o usou.
        cursor.Connection = connectionId;
        var size = command.GetValue("batchSize", 0).ToInt32();
        var result = new BsonDocument { { "id", id }, { "ns", cursor.Ns } };
        if (cursor.Rest != null)
        {
            result["nextBatch"] = Take(cursor.Rest, size == 0 ? int.MaxValue : size);
            if (cursor.Rest.Count == 0)
            {
                _cursors.Remove(id);
                result["id"] = 0L;
            }
            return new BsonDocument("cursor", result);
        }
        // Fluxo de alterações: espera até maxTimeMS (1 s, como o servidor) por alterações da coleção.
        var until = DateTime.UtcNow.AddMilliseconds(command.GetValue("maxTimeMS", 1000).ToInt32());
        var batch = new BsonArray();
        while (true)
        {
            foreach (var change in _changes.Where(x => x.seq > cursor.Seen))
            {
                cursor.Seen = change.seq;
                if (change.db != cursor.Db || change.coll != cursor.Coll) continue;
                var doc = change.change.DeepClone().AsBsonDocument;
                if (cursor.UpdateLookup && doc["operationType"] == "update")
                {
                    var current = Get(change.db, change.coll, false)?.Docs.FirstOrDefault(x => Matcher.Equal(x["_id"], doc["documentKey"]["_id"]));
                    if (current != null) doc["fullDocument"] = current.DeepClone();
                }
                batch.Add(doc);
                if (size > 0 && batch.Count >= size) break;
            }
            var left = until - DateTime.UtcNow;
            if (batch.Count > 0 || left <= TimeSpan.Zero || !_cursors.ContainsKey(id)) break;
            Monitor.Wait(_lock, left);
        }
        result["nextBatch"] = batch;
        result["postBatchResumeToken"] = Token(cursor.Seen);
        return new BsonDocument("cursor", result);
    }

    BsonDocument KillCursors(BsonDocument command)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        foreach (var id in command["cursors"].AsBsonArray)
            (_cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
        Monitor.PulseAll(_lock);
        return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() } };
    }

    static BsonDocument Token(long seq) => new("_data", seq.ToString("X16"));

    BsonDocument Aggregate(string db, BsonDocument command, int connectionId)
    {
        // Only collection-level aggregate is accepted, while a real server also takes aggregate: 1
        // for database-level pipelines and change streams.
        var coll = command[0].IsString ? command[0].AsString : throw new CommandException(2, "aggregate sem colecao nao suportado");
        var pipeline = command["pipeline"].AsBsonArray.Select(x => x.AsBsonDocument).ToList();
        if (pipeline.Count > 0 && pipeline[0].GetElement(0).Name == "$changeStream")
        {
            var options = pipeline[0][0].AsBsonDocument;
            // A real server supports startAtOperationTime; here it always fails with code 280.
            if (options.Contains("startAtOperationTime"))
                throw new CommandException(280, "startAtOperationTime nao suportado");
            // Retomada (resumeAfter/startAfter): continua depois da alteração do token, se ela ainda estiver guardada.
            var token = options.GetValue("resumeAfter", options.GetValue("startAfter", null));
            // The resume token is this class's change counter in hex. If the changes after it were
            // already dropped, the stream quietly goes on with what remains, where a real server
            // fails with a history-lost error.
            var seen = token == null ? _seq : Convert.ToInt64(token["_data"].AsString, 16);
            var id = ++_cursorIds;
            _cursors[id] = new Cursor { Ns = db + "." + coll, Connection = connectionId, Db = db, Coll = coll, Seen = seen, UpdateLookup = options.GetValue("fullDocument", "default") == "updateLookup" };
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray() }, { "id", id }, { "ns", db + "." + coll }, { "postBatchResumeToken", Token(seen) } });
        }
        IEnumerable<BsonDocument> docs = Get(db, coll, false)?.Docs ?? new();
        foreach (var stage in pipeline)
        {
            var arg = stage[0];
            // Only these five stages run, and any other fails with 40324, while a real server
            // supports many more.
            docs = stage.GetElement(0).Name switch
            {
                "$match" => docs.Where(x => Matcher.Match(x, arg.AsBsonDocument)).ToList(),
                "$sort" => Matcher.Sort(docs, arg.AsBsonDocument),
                "$skip" => docs.Skip(arg.ToInt32()).ToList(),
                "$limit" => docs.Take(arg.ToInt32()).ToList(),
                "$group" => Group(docs, arg.AsBsonDocument),
                var other => throw new CommandException(40324, "estagio nao suportado: " + other),
            };
        }
        return Batch(db + "." + coll, docs.Select(x => x.DeepClone().AsBsonDocument), command, connectionId);
    }

    // Só o agrupamento da contagem do driver: { _id: <constante>, n: { $sum: <número> } }.
    static List<BsonDocument> Group(IEnumerable<BsonDocument> docs, BsonDocument group)
    {
        var list = docs.ToList();
        if (list.Count == 0) return list;
        var result = new BsonDocument("_id", group["_id"]);
        foreach (var field in group.Skip(1))
        {
            var sum = field.Value.AsBsonDocument.GetValue("$sum", null);
            if (sum == null || !sum.IsNumeric) throw new CommandException(40324, "agrupamento nao suportado");
            // The _id expression is not evaluated: every input document lands in one group and the
            // numeric $sum is multiplied by the count, so 3 documents with $sum: 1 give 3. A real
            // server groups by the evaluated _id.
            result[field.Name] = list.Count * sum.ToInt32();
        }
        return new() { result };
    }

    void Record(string db, string coll, string type, BsonValue id, BsonDocument extra)
    {
        var seq = ++_seq;
        var change = new BsonDocument
        {
            { "_id", Token(seq) },
            { "operationType", type },
            { "clusterTime", new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), (int)seq) },
            { "wallTime", DateTime.UtcNow },
            { "ns", new BsonDocument { { "db", db }, { "coll", coll } } },
            { "documentKey", new BsonDocument("_id", id) },
        };
        change.AddRange(extra);
        _changes.Add((seq, db, coll, change));
        // Guarda só as alterações que algum fluxo aberto ainda não viu.
        var oldest = _cursors.Values.Where(x => x.Rest == null).Select(x => x.Seen).DefaultIfEmpty(seq).Min();
        // Changes that no open stream still needs are discarded at once, so a later resume cannot
        // reach them, unlike a real server's oplog.
        _changes.RemoveAll(x => x.seq <= oldest);
        Monitor.PulseAll(_lock);
    }

    BsonDocument Insert(string db, BsonDocument command)
    {
        var coll = command[0].AsString;
        var collection = Get(db, coll, true);
        var n = 0;
        var errors = new BsonArray();
        foreach (var (doc, index) in command["documents"].AsBsonArray.Select((x, i) => (x.AsBsonDocument, i)))
        {
            if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            // Only _id uniqueness is checked. Indexes added by createIndexes, unique ones
            // included, are stored but never enforced here, unlike a real server.
            if (collection.Docs.Any(x => Matcher.Equal(x["_id"], doc["_id"])))
            {
                errors.Add(new BsonDocument { { "index", index }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + db + "." + coll + " index: _id_" } });
                if (command.GetValue("ordered", true).ToBoolean()) break;
                continue;
            }
            collection.Docs.Add(doc);
            n++;
            Record(db, coll, "insert", doc["_id"], new BsonDocument("fullDocument", doc.DeepClone()));
        }
        var reply = new BsonDocument("n", n);
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    BsonDocument Update(string db, BsonDocument command)
    {
        var coll = command[0].AsString;
        int matched = 0, modified = 0;
        var upserted = new BsonArray();
        foreach (var (statement, index) in command["updates"].AsBsonArray.Select((x, i) => (x.AsBsonDocument, i)))
        {
            var filter = statement["q"].AsBsonDocument;
            // A pipeline update (an array in u) fails with code 9 here, though a real server
            // accepts it.
            var update = statement["u"] is BsonDocument u ? u : throw new CommandException(9, "atualizacao por pipeline nao suportada");
            var replace = update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith('$');
            var targets = Filtered(db, coll, filter).ToList();
            if (!statement.GetValue("multi", false).ToBoolean()) targets = targets.Take(1).ToList();
            matched += targets.Count;
            foreach (var doc in targets)
            {
                var before = doc.DeepClone();
                var (updated, removed) = Matcher.Apply(doc, update);
                if (doc.Equals(before)) continue;
                modified++;
                Record(db, coll, replace ? "replace" : "update", doc["_id"], replace
                    ? new BsonDocument("fullDocument", doc.DeepClone())
                    : new BsonDocument("updateDescription", new BsonDocument { { "updatedFields", updated }, { "removedFields", removed }, { "truncatedArrays", new BsonArray() } }));
            }
            if (targets.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
            {
                var doc = Matcher.FromFilter(filter);
                Matcher.Apply(doc, update);
                if (!doc.Contains("_id")) doc["_id"] = ObjectId.GenerateNewId();
                var id = doc["_id"];
                doc.Remove("_id");
                doc.InsertAt(0, new BsonElement("_id", id));
                Get(db, coll, true).Docs.Add(doc);
                upserted.Add(new BsonDocument { { "index", index }, { "_id", id } });
                Record(db, coll, "insert", id, new BsonDocument("fullDocument", doc.DeepClone()));
            }
        }
        var reply = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified } };
        if (upserted.Count > 0) reply["upserted"] = upserted;
        return reply;
    }

    BsonDocument Delete(string db, BsonDocument command)
    {
        var coll = command[0].AsString;
        var n = 0;
        foreach (var statement in command["deletes"].AsBsonArray.Select(x => x.AsBsonDocument))
        {
            var targets = Filtered(db, coll, statement["q"].AsBsonDocument).ToList();
            if (statement.GetValue("limit", 0).ToInt32() == 1) targets = targets.Take(1).ToList();
            foreach (var doc in targets)
            {
                Get(db, coll, false).Docs.Remove(doc);
                Record(db, coll, "delete", doc["_id"], new BsonDocument());
            }
            n += targets.Count;
        }
        return new BsonDocument("n", n);
    }

    BsonDocument ListCollections(string db, BsonDocument command, int connectionId)
    {
        var nameOnly = command.GetValue("nameOnly", false).ToBoolean();
        var infos = (_dbs.GetValueOrDefault(db) ?? new()).Keys.Select(name => nameOnly
                ? new BsonDocument { { "name", name }, { "type", "collection" } }
                : new BsonDocument
                {
                    { "name", name }, { "type", "collection" }, { "options", new BsonDocument() },
                    { "info", new BsonDocument("readOnly", false) }, { "idIndex", Get(db, name, false).Indexes[0].DeepClone() },
                })
            .Where(x => command.GetValue("filter", null) is not BsonDocument filter || Matcher.Match(x, filter)).ToList();
        return Batch(db + ".$cmd.listCollections", infos, command, connectionId);
    }

    BsonDocument CreateIndexes(string db, BsonDocument command)
    {
        var collection = Get(db, command[0].AsString, true);
        var before = collection.Indexes.Count;
        foreach (var index in command["indexes"].AsBsonArray.Select(x => x.AsBsonDocument))
            if (!collection.Indexes.Any(x => x["name"] == index["name"]))
                collection.Indexes.Add(new BsonDocument("v", 2).AddRange(index));
        return new BsonDocument { { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count } };
    }
}
