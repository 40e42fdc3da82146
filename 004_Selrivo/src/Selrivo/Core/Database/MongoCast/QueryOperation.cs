using System;

namespace Selrivo.Core.Database.MongoCast
{
    public class QueryOperation
    {
        /// <summary>
        /// Type of query operation, can be whereEqualTo, where, containsSimilar, startAt, endAt, orderBy, skip or limit
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Value for WhereEqualTo, Where, ContainsSimilar, StartAt, EndAt & Skip
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Document path Field for WhereEqualTo, Where, ContainsSimilar & OrderBy
        /// </summary>
        public string FieldPath { get; set; }

        /// <summary>
        /// Direction for OrderBy, can be asc or desc
        /// </summary>
        public string DirectionStr { get; set; }

        /// <summary>
        /// Read only for limit operations; zero when the operation is not a limit.
        /// </summary>
        public int Limit { get; internal set; }

        /// <summary>
        /// Set only for "where" operations; FillFilter understands "==", "&gt;=", "&lt;=", "&gt;", "&lt;" and "!=".
        /// </summary>
        public string Operation { get; internal set; }
    }
}
