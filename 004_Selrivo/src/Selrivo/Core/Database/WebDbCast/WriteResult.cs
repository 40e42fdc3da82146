/*
 * Result holds an id, and WriteResult is an empty IWriteResult.
 */
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Database.WebDbCast;

public class Result
{
    public string Id { get; set; }

}

class WriteResult : IWriteResult
{

}
