namespace UpdateClient
{
  /// <summary>
  /// Pacote de atualização baixado: um zip com os arquivos nos caminhos relativos à pasta da instalação.
  /// </summary>
  public class SoftwarePack
  {
    public SoftwarePack(string fileName)
    {
      FileName = fileName;
    }

    public string FileName { get; }
  }
}
