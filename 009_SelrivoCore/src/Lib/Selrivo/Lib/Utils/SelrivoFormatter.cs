using System.Text;

namespace Selrivo.Lib.Utils
{
    /// <summary>
    /// Grava a lista de strings de um desdobramento (covers/&lt;método&gt;/&lt;chave&gt;_&lt;custo&gt;.dat) no lugar do
    /// BinaryFormatter, que não existe mais no .NET 9+. Formato simples: texto UTF-8 sem BOM, um item por linha,
    /// cada linha terminada por '\n'. Nos desdobramentos cada item é o número decimal de um bloco
    /// (posto colex, ver GodNumber.CPlusPlus.CoverMachineBase). O stream fica aberto e não é rebobinado.
    /// </summary>
    public class SelrivoFormatter
    {
        public void Serialize(Stream stream, object graph)
        {
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\n" };
            foreach (string item in (IEnumerable<string>)graph)
                writer.WriteLine(item);
        }
    }
}
