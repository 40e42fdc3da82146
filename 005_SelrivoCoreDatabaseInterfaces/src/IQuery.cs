/*
 * A chainable query: every filter, ordering, range and paging call returns an IQuery, while
 * GetSnapshotAsync, GetCount and Listen return results or a listener.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.DatabaseInterfaces
{
    public interface IQuery
    {
        IQuery StartAt(string value);

        IQuery EndAt(string value);

        IQuery WhereEqualTo(string fieldPath, object value);

        IQuery OrderBy(object fieldPath, string direction);

        Task<IQuerySnapshot> GetSnapshotAsync();

        long GetCount();

        IChangeListener Listen(Func<object, object> p);
        IChangeListener Listen(Func<IQuerySnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default);
        IChangeListener Listen(Action<IQuerySnapshot> callback, CancellationToken cancellationToken = default);

        IQuery Limit(int limit);

        /// <summary>
        /// The comparison operator is passed as a string, while WhereEqualTo takes only a field and
        /// a value.
        /// </summary>
        IQuery Where(string fieldPath, string opStr, object value);

        /// <summary>
        /// Skip and Take page by position, next to Limit.
        /// </summary>
        IQuery Skip(int index);
        IQuery Take(int length);
    }
}
