/*
 * Fields of the Web API change listener; _counter is static and shared by all instances, and the
 * rest are fixed at construction.
 */
using Selrivo.Core.Database.WebDbCast;

public partial class ChangeListener
{
    private static int _counter;
    private readonly WebApiConnection _webApiConnection;
    private readonly int _controlId;
    private readonly List<QueryOperation> _queryOperations;
    private readonly Action<ChangeSnapshot> _callback;
    private readonly string _fullPath;
}
