namespace Selrivo.Core.DatabaseInterfaces
{
    /// <summary>
    /// Result of a write; the back ends carry no data in it.
    /// </summary>
    public interface IWriteResult
    {
    }
}
