// Parte do substituto do servidor MongoDB (ver Program.cs): filtros, ordenação, projeção e
// atualizações sobre documentos em memória, só os operadores que o MongoCast (004) envia:
// igualdade (também em arrays e caminhos com ponto, ex. "_pathIds.0"), $ne, $lt, $lte, $gt, $gte,
// expressões regulares, $and; projeção por inclusão; $set e $unset, ou substituição.
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoServer;

static class Matcher
{
    public static bool Match(BsonDocument doc, BsonDocument filter)
    {
        foreach (var element in filter)
        {
            if (element.Name == "$and")
            {
                if (!element.Value.AsBsonArray.All(x => Match(doc, x.AsBsonDocument))) return false;
            }
            else if (element.Name.StartsWith('$'))
                throw new CommandException(2, "operador de consulta nao suportado: " + element.Name);
            else if (element.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$'))
            {
                foreach (var op in ops)
                    if (!MatchOperator(Values(doc, element.Name).ToList(), op.Name, op.Value, ops)) return false;
            }
            else if (!MatchOperator(Values(doc, element.Name).ToList(), element.Value is BsonRegularExpression ? "$regex" : "$eq", element.Value, null))
                return false;
        }
        return true;
    }

    static bool MatchOperator(List<BsonValue> values, string op, BsonValue operand, BsonDocument ops)
    {
        // Um array casa se ele mesmo ou um de seus elementos casar.
        var candidates = values.Concat(values.OfType<BsonArray>().SelectMany(x => x)).ToList();
        switch (op)
        {
            case "$eq":
                return values.Count == 0 ? operand.IsBsonNull : candidates.Any(x => Equal(x, operand));
            case "$ne":
                return !MatchOperator(values, "$eq", operand, null);
            case "$lt": return candidates.Any(x => Comparable(x, operand) && Compare(x, operand) < 0);
            case "$lte": return candidates.Any(x => Comparable(x, operand) && Compare(x, operand) <= 0);
            case "$gt": return candidates.Any(x => Comparable(x, operand) && Compare(x, operand) > 0);
            case "$gte": return candidates.Any(x => Comparable(x, operand) && Compare(x, operand) >= 0);
            case "$regex":
                var regex = operand as BsonRegularExpression ?? new BsonRegularExpression(operand.AsString, ops?.GetValue("$options", "").AsString);
                var options = (regex.Options.Contains('i') ? RegexOptions.IgnoreCase : 0) | (regex.Options.Contains('m') ? RegexOptions.Multiline : 0);
                return candidates.Any(x => x.IsString && Regex.IsMatch(x.AsString, regex.Pattern, options));
            case "$options":
                return true;
            default:
                throw new CommandException(2, "operador de consulta nao suportado: " + op);
        }
    }

    /// <summary>Valores no caminho com pontos; arrays no meio do caminho se abrem (índice numérico ou cada elemento).</summary>
    public static IEnumerable<BsonValue> Values(BsonValue current, string path)
    {
        var dot = path.IndexOf('.');
        var head = dot < 0 ? path : path[..dot];
        var rest = dot < 0 ? null : path[(dot + 1)..];
        if (current is BsonDocument doc)
        {
            if (!doc.TryGetValue(head, out var value)) yield break;
            if (rest == null) yield return value;
            else foreach (var x in Values(value, rest)) yield return x;
        }
        else if (current is BsonArray array)
        {
            if (int.TryParse(head, out var index) && index < array.Count)
            {
                if (rest == null) yield return array[index];
                else foreach (var x in Values(array[index], rest)) yield return x;
            }
            foreach (var item in array.OfType<BsonDocument>())
                foreach (var x in Values(item, path)) yield return x;
        }
    }

    // Números de tipos diferentes se comparam pelo valor; outros tipos só entre si (como no servidor).
    static int Bracket(BsonValue v) => v.IsNumeric ? 1 : v.IsString ? 2 : 10 + (int)v.BsonType;
    static bool Comparable(BsonValue a, BsonValue b) => Bracket(a) == Bracket(b);
    public static bool Equal(BsonValue a, BsonValue b) => Comparable(a, b) && Compare(a, b) == 0;
    /// <summary>
    /// Between kinds the order follows BsonType numbers, so null, and a sort field that is missing,
    /// comes after numbers, strings, documents, arrays, booleans and dates. MongoDB instead places
    /// null before numbers.
    /// </summary>
    public static int Compare(BsonValue a, BsonValue b) =>
        a.IsNumeric && b.IsNumeric ? a.ToDecimal().CompareTo(b.ToDecimal()) : Bracket(a) != Bracket(b) ? Bracket(a).CompareTo(Bracket(b)) : a.CompareTo(b);

    public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument sort)
    {
        var list = docs.ToList();
        if (sort == null || sort.ElementCount == 0) return list;
        var keyed = list.Select((doc, index) => (doc, index)).ToList();
        keyed.Sort((x, y) =>
        {
            foreach (var key in sort)
            {
                // A sort key that holds an array compares the whole array value here. MongoDB
                // sorts by the array's smallest element when ascending and its largest when
                // descending.
                var a = Values(x.doc, key.Name).FirstOrDefault() ?? BsonNull.Value;
                var b = Values(y.doc, key.Name).FirstOrDefault() ?? BsonNull.Value;
                var c = Compare(a, b) * (key.Value.ToInt32() < 0 ? -1 : 1);
                if (c != 0) return c;
            }
            // Equal keys keep their input order here, whereas MongoDB promises no order among
            // ties.
            return x.index.CompareTo(y.index);
        });
        return keyed.Select(x => x.doc).ToList();
    }

    public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
    {
        if (projection == null || projection.ElementCount == 0) return doc;
        var including = projection.Any(x => x.Name != "_id" && x.Value.ToBoolean());
        var result = new BsonDocument();
        foreach (var element in doc)
        {
            var rule = projection.GetValue(element.Name, null);
            // When any field is included, excluded fields are simply left out here. MongoDB
            // rejects a projection that mixes inclusion and exclusion of fields other than _id.
            var keep = element.Name == "_id" ? rule == null || rule.ToBoolean() : including ? rule != null && rule.ToBoolean() : rule == null;
            if (keep) result.Add(element);
        }
        return result;
    }

    /// <summary>Aplica $set/$unset (ou substitui o documento, mantendo o _id). Devolve os campos alterados e os removidos.</summary>
    public static (BsonDocument updated, BsonArray removed) Apply(BsonDocument doc, BsonDocument update)
    {
        var updated = new BsonDocument();
        var removed = new BsonArray();
        if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith('$'))
        {
            var id = doc.GetValue("_id", null);
            doc.Clear();
            if (id != null) doc["_id"] = id;
            foreach (var element in update)
                if (element.Name != "_id") doc[element.Name] = element.Value;
            return (updated, removed);
        }
        foreach (var op in update)
            foreach (var field in op.Value.AsBsonDocument)
            {
                var old = Values(doc, field.Name).FirstOrDefault();
                if (op.Name == "$set")
                {
                    if (old != null && old.Equals(field.Value)) continue;
                    SetPath(doc, field.Name, field.Value);
                    updated[field.Name] = field.Value;
                }
                else if (op.Name == "$unset")
                {
                    if (old == null) continue;
                    UnsetPath(doc, field.Name);
                    removed.Add(field.Name);
                }
                else throw new CommandException(9, "operador de atualizacao nao suportado: " + op.Name);
            }
        return (updated, removed);
    }

    /// <summary>Documento novo de um upsert: os campos de igualdade do filtro.</summary>
    public static BsonDocument FromFilter(BsonDocument filter)
    {
        var doc = new BsonDocument();
        foreach (var element in filter)
        {
            if (element.Name == "$and")
                foreach (var part in element.Value.AsBsonArray)
                    doc.Merge(FromFilter(part.AsBsonDocument), true);
            else if (!element.Name.StartsWith('$') && element.Value is not BsonRegularExpression
                     && !(element.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$')))
                SetPath(doc, element.Name, element.Value);
        }
        return doc;
    }

    static void SetPath(BsonDocument doc, string path, BsonValue value)
    {
        var parts = path.Split('.');
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (!doc.TryGetValue(parts[i], out var next) || next is not BsonDocument)
                doc[parts[i]] = next = new BsonDocument();
            doc = next.AsBsonDocument;
        }
        doc[parts[^1]] = value;
    }

    static void UnsetPath(BsonDocument doc, string path)
    {
        var parts = path.Split('.');
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (!doc.TryGetValue(parts[i], out var next) || next is not BsonDocument) return;
            doc = next.AsBsonDocument;
        }
        doc.Remove(parts[^1]);
    }
}
