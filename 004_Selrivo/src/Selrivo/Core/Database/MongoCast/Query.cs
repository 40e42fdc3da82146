/*
 * Builds MongoDB reads from a chain of immutable query steps: each builder method copies the
 * current Query and appends one QueryOperation, so earlier instances keep their own lists.
 * GetSnapshotAsync and GetCount share one pipeline. The path becomes a collection name plus
 * positional _pathIds matches, and documents flagged _removed are excluded. FillFilter then ANDs
 * in the filter-type operations, and FillOperations applies orderBy, skip and limit to the find.
 * Snapshot documents without an "id" field get one derived from "_id", and live updates go through
 * the shared SelrivoMongo instance.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.MongoCast
{
    class Query : IQuery
    {
        private IMongoDatabase _mongoDatabase;

        protected string _path;

        /// <summary>
        /// Operations stay in the order they were added, and FillOperations applies sort, skip and
        /// limit in that same order.
        /// </summary>
        public List<QueryOperation> QueryOperations { get; set; }

        public Query(string path, IMongoDatabase mongoDatabase)
        {
            _mongoDatabase = mongoDatabase;
            _path = path;
            QueryOperations = new List<QueryOperation>();
        }

        /// <summary>
        /// Copies into a new list, so appending to the copy never changes the source query's list;
        /// the QueryOperation objects themselves are shared by both.
        /// </summary>
        public Query(Query query)
        {
            _path = query._path;
            _mongoDatabase = query._mongoDatabase;
            QueryOperations = new List<QueryOperation>();
            QueryOperations.AddRange(query.QueryOperations);
        }

        public IQuery EndAt(string value)
        {
            var op = new QueryOperation()
            {
                Key = "endAt",
                Value = value
            };
            // The collection initializer calls Add on the list the copy constructor built, so op
            // is appended after the copied operations rather than replacing them; every builder
            // below uses this pattern.
            return new Query(this) { QueryOperations = { op } };
        }

        public async Task<IQuerySnapshot> GetSnapshotAsync()
        {
            //browse the database to find all the matching documents
            //and build a QuerySnapshot. We need to convert the JSON
            //data into a query snapshot class.

            var register = MongoUtil.ConvertPathToMongoRegister(_path);
            // The collection name comes from the path, and the remaining path information narrows
            // the collection through the PathIdFilters below.
            var collection = _mongoDatabase.GetCollection<BsonDocument>(register.CollectionName);
            
            // An empty BsonDocument matches everything, so it is a neutral starting point for the
            // AND chain built with &=.
            FilterDefinition<BsonDocument> filter = new BsonDocument();
            var builder = Builders<BsonDocument>.Filter;

            var result = new List<BsonDocument>();

            //remove deleted contexts
            filter &= builder.Ne("_removed", true);

            //let's start to check the register data
            foreach (var filterItem in register.PathIdFilters)
            {
                // Positional array match: a filter item with Index 2 and Value "x" requires
                // element 2 of _pathIds to equal "x", so each PathIdFilter pins one slot.
                filter &= builder.Eq($"_pathIds.{filterItem.Index}", filterItem.Value);
            }

            //let's start to check the filter data
            filter &= FillFilter(builder);

            // Filter-type operations are already folded into filter; FillOperations adds only
            // sort, skip and limit to the fluent find.
            var builtQuery = FillOperations(collection.Find(filter));


            // The cursor yields documents in server batches, and MoveNextAsync returns false once
            // all batches are read. The using block disposes the cursor even if conversion throws.
            using (var cursor = await builtQuery.ToCursorAsync())
            {
                while (await cursor.MoveNextAsync())
                {
                    //now we need to convert the documents, to create the ids.
                    foreach (var doc in cursor.Current)
                    {
                        // A stored "id" takes precedence; only documents lacking it but having
                        // "_id" get an "id" derived from _id's string form, written into the
                        // document before it is kept.
                        if (!doc.Contains("id") && doc.Contains("_id"))
                        {
                            var id = MongoUtil.GetIdFromDocId(doc.GetValue("_id").ToString());
                            doc.Add("id", id);
                        }
                        result.Add(doc);
                    }
                    
                }
            }

            // All matches are held in memory, so the snapshot is built only after the cursor is
            // exhausted.
            return new QuerySnapshot(result);
        }

        /// <summary>
        /// Applies the non-filter operations in list order. After the exclusion only orderBy, skip
        /// and limit are handled, so any other key, including a null one, throws
        /// NotImplementedException and fails the whole read.
        /// </summary>
        private IFindFluent<BsonDocument, BsonDocument> FillOperations(IFindFluent<BsonDocument, BsonDocument> findFluent)
        {
            var internalQuery = QueryOperations.Where(x => x.Key != "whereEqualTo" && x.Key != "where" && x.Key != "containsSimilar" && x.Key != "startAt" && x.Key != "endAt").ToList();
            internalQuery.ForEach(x =>
            {
                if (x.Key == "orderBy")
                {
                    var order = new BsonDocument();
                    // Only the exact string "desc" sorts descending; "asc", null, empty or
                    // differently cased values such as "DESC" all sort ascending (1).
                    if (x.DirectionStr == "desc")
                    {
                        order.Add(x.FieldPath, BsonInt32.Create(-1));
                    }
                    else
                    {
                        order.Add(x.FieldPath, BsonInt32.Create(1));
                    }
                    findFluent = findFluent.Sort(order);
                }
                else if(x.Key == "skip")
                {
                    // Skip stores its count in Value as an int; Convert.ToInt32 turns it back and
                    // would throw on a non-numeric value.
                    findFluent = findFluent.Skip(Convert.ToInt32(x.Value));
                }
                else if(x.Key == "limit")
                {
                    // Reads the Limit property, not Value; Limit and Take both set it. MongoDB
                    // treats a limit of 0 as no limit, so Limit(0) returns every match.
                    findFluent = findFluent.Limit(x.Limit);
                }
                else
                {
                    //encaminhar ou excessão
                    throw new NotImplementedException();
                }
            });
            return findFluent;
        }

        /// <summary>
        /// Combines the filter-type operations with AND, group by group: whereEqualTo, where,
        /// containsSimilar, then startAt and endAt. Because every term is ANDed, the grouping order
        /// does not change which documents match.
        /// </summary>
        private FilterDefinition<BsonDocument> FillFilter(FilterDefinitionBuilder<BsonDocument> builder)
        {
            FilterDefinition<BsonDocument> filter = new BsonDocument();

            var queryWhereEqualTo = QueryOperations.Where(x => x.Key == "whereEqualTo").ToList();
            queryWhereEqualTo.ForEach(x =>
            {
                // Several whereEqualTo steps on the same field must all hold at once.
                filter &= builder.Eq(x.FieldPath, x.Value);
            });
            var queryWhere = QueryOperations.Where(x => x.Key == "where").ToList();
            queryWhere.ForEach(x =>
            {
                switch (x.Operation)
                {
                    case "==":
                        filter &= builder.Eq(x.FieldPath, x.Value);
                        break;
                    case ">=":
                        filter &= builder.Gte(x.FieldPath, x.Value);
                        break;
                    case "<=":
                        filter &= builder.Lte(x.FieldPath, x.Value);
                        break;
                    case ">":
                        filter &= builder.Gt(x.FieldPath, x.Value);
                        break;
                    case "<":
                        filter &= builder.Lt(x.FieldPath, x.Value);
                        break;
                    case "!=":
                        filter &= builder.Ne(x.FieldPath, x.Value);
                        break;
                    // Operators other than "==", ">=", "<=", ">", "<" and "!=" are silently
                    // dropped, so the query is not narrowed by them.
                    default:
                        break;
                }
                
            });
            var containsSimilarQuery = QueryOperations.Where(x => x.Key == "containsSimilar").ToList();
            containsSimilarQuery.ForEach(x =>
            {
                // Case-insensitive match where each space may match any run of whitespace, or
                // none. Example: " new york " becomes "(?i)new\s*york", matching "NewYork" and
                // "new   York". Other regex characters in the value are escaped, so they match
                // themselves.
                var like = "(?i)" + System.Text.RegularExpressions.Regex.Escape(x.Value.ToString().Trim()).Replace("\\ ", "\\s*");
                // A blank value leaves just "(?i)", which matches any string value of the field,
                // and a null value throws on ToString.
                filter &= builder.Regex(x.FieldPath, new BsonRegularExpression(like));
            });

            // The bound uses the first descending orderBy anywhere in the list, even if an
            // ascending orderBy was added earlier. For example,
            // OrderBy("name","desc").StartAt("m") yields name <= "m". With no recognised orderBy,
            // the bound falls back to _id >= value.
            var startAt = QueryOperations.Where(x => x.Key == "startAt");
            startAt.ToList().ForEach(x =>
            {
                //detect the first order by operation.
                QueryOperation orderQuery = null;
                //if exists desc
                if ((orderQuery = QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && y.DirectionStr == "desc")) != null)
                {
                    filter &= builder.Lte(orderQuery.FieldPath, x.Value);
                } //if exists empty or asc
                else if ((orderQuery = QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && (y.DirectionStr == "asc" || string.IsNullOrEmpty(y.DirectionStr)))) != null)
                {
                    filter &= builder.Gte(orderQuery.FieldPath, x.Value);
                }
                else
                {
                    filter &= builder.Gte("_id", x.Value);
                }
            });
            var endAt = QueryOperations.Where(x => x.Key == "endAt");
            // Mirrors startAt with the comparison flipped: with a descending sort, EndAt("c")
            // keeps name >= "c", and with ascending or no direction it keeps name <= "c". A
            // direction such as "DESC" matches neither test, so the bound falls back to _id.
            endAt.ToList().ForEach(x =>
            {
                //detect the first order by operation.
                QueryOperation orderQuery = null;
                //if exists desc
                if ((orderQuery = QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && y.DirectionStr == "desc")) != null)
                {
                    filter &= builder.Gte(orderQuery.FieldPath, x.Value);
                } //if exists empty or asc
                else if ((orderQuery = QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && (y.DirectionStr == "asc" || string.IsNullOrEmpty(y.DirectionStr)))) != null)
                {
                    filter &= builder.Lte(orderQuery.FieldPath, x.Value);
                }
                else
                {
                    filter &= builder.Lte("_id", x.Value);
                }
            });
            return filter;
        }

        /// <summary>
        /// Both non-Action Listen overloads throw NotImplementedException; only the Action overload
        /// below returns a listener.
        /// </summary>
        public IChangeListener Listen(Func<object, object> p)
        {
            throw new NotImplementedException();
        }

        public IChangeListener Listen(Func<IQuerySnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delegates to the shared SelrivoMongo instance, passing the current operation list.
        /// </summary>
        public IChangeListener Listen(Action<IQuerySnapshot> callback, CancellationToken cancellationToken = default)
        {
            // Passes this query's own operation list, database and path. Builders never change a
            // query after creating it, so the list holds exactly the steps chained so far.
            return SingletonPattern<SelrivoMongo>.Instance
                .CreateListener(_mongoDatabase, _path, QueryOperations, callback, null, cancellationToken);
            
        }

        public IQuery OrderBy(object fieldPath, string direction)
        {
            // Only FieldPath.DocumentId is supported, mapped to the "id" field; any other
            // FieldPath throws. Strings and other objects go through ToString, so a null fieldPath
            // throws NullReferenceException.
            if (fieldPath is Selrivo.Core.DatabaseInterfaces.FieldPath fp)
            {
                if (fp == Selrivo.Core.DatabaseInterfaces.FieldPath.DocumentId)
                {
                    fieldPath = "id";
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            var op = new QueryOperation()
            {
                Key = "orderBy",
                FieldPath = fieldPath.ToString(),
                DirectionStr = direction
            };
            return new Query(this) { QueryOperations = {op } };
        }

        public IQuery StartAt(string value)
        {
            var op = new QueryOperation()
            {
                Key = "startAt",
                Value = value
            };
            return new Query(this) { QueryOperations = { op } };
            
        }

        public IQuery WhereEqualTo(string fieldPath, object value)
        {
            var op = new QueryOperation()
            {
                Key = "whereEqualTo",
                FieldPath = fieldPath,
                Value = value
            };
            return new Query(this) { QueryOperations = { op } };
        }

        public IQuery Limit(int limit)
        {
            var op = new QueryOperation()
            {
                Key = "limit",
                Limit = limit
            };
            return new Query(this) { QueryOperations = { op } };
        }

        public IQuery Where(string fieldPath, string opStr, object value)
        {
            // Equality and containsSimilar are redirected to their own operation kinds so
            // FillFilter handles them in those groups; every other operator becomes a "where" step
            // carrying the operator string.
            if (opStr == "==")
            {
                return WhereEqualTo(fieldPath, value);
            }
            else if (opStr == "containsSimilar")
            {
                return WhereContainsSimilar(fieldPath, value);
            }
            var op = new QueryOperation()
            {
                Key = "where",
                FieldPath = fieldPath,
                Value = value,
                Operation = opStr
            };
            return new Query(this) { QueryOperations = { op } };
        }
        private IQuery WhereContainsSimilar(string fieldPath, object value)
        {
            var op = new QueryOperation()
            {
                Key = "containsSimilar",
                FieldPath = fieldPath,
                Value = value
            };
            return new Query(this) { QueryOperations = { op } };
        }
        /// <summary>
        /// Stores the count in Value, unlike Limit, which has its own property; FillOperations
        /// converts it back with Convert.ToInt32.
        /// </summary>
        public IQuery Skip(int index)
        {
            var op = new QueryOperation()
            {
                Key = "skip",
                Value = index
            };
            return new Query(this) { QueryOperations = { op } };
        }

        /// <summary>
        /// Produces the same "limit" step as Limit and also copies the length into Value, but
        /// FillOperations reads only Limit.
        /// </summary>
        public IQuery Take(int length)
        {
            var op = new QueryOperation()
            {
                Key = "limit",
                Value = length,
                Limit = length
            };
            return new Query(this) { QueryOperations = { op } };
        }
        /// <summary>
        /// Builds the same filter and find as GetSnapshotAsync, then counts on the server without
        /// loading documents; an unknown operation key throws here just as it does for snapshots.
        /// </summary>
        public long GetCount()
        {
            var register = MongoUtil.ConvertPathToMongoRegister(_path);
            var collection = _mongoDatabase.GetCollection<BsonDocument>(register.CollectionName);
            
            FilterDefinition<BsonDocument> filter = new BsonDocument();
            var builder = Builders<BsonDocument>.Filter;

            //remove deleted contexts
            filter &= builder.Ne("_removed", true);

            //let's start to check the register data
            foreach (var filterItem in register.PathIdFilters)
            {
                filter &= builder.Eq($"_pathIds.{filterItem.Index}", filterItem.Value);
            }

            //let's start to check the filter data
            filter &= FillFilter(builder);

            var builtQuery = FillOperations(collection.Find(filter));


            // CountDocuments on the fluent find passes its skip and limit along, so
            // Skip(10).Take(5) over 12 matches counts 2.
            return builtQuery.CountDocuments();
        }
    }
}
