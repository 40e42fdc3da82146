namespace Selrivo.Lib.Utils
{
    public class SelrivoFormatter
    {
        public void Serialize(Stream stream, object graph) => throw new NotImplementedException();
    }
}
