/*
 * Implements IWriteResult with no members, so it carries no data.
 */
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Database.MongoCast
{
    class WriteResult : IWriteResult
    {
    }
}
