namespace Selrivo.Core.Application.Updates
{
  /// <summary>
  /// Manifesto remoto da atualização (JSON em Updater.VersionInfoUrl), lido pelo UpdateClient e pelo Guard.
  /// </summary>
  public class VersionInfo
  {
    public string? Version { get; set; }

    /// <summary>
    /// Endereço do pacote zip; relativo ao endereço do manifesto quando não é absoluto.
    /// </summary>
    public string? PackUrl { get; set; }

    public string[]? Services { get; set; }

    public RuntimeRequirement? RequiredDotNetRuntime { get; set; }
  }

  public class RuntimeRequirement
  {
    public string? Version { get; set; }
    public string? X64DesktopUrl { get; set; }
    public string? X86DesktopUrl { get; set; }
    public string? X64AspNetUrl { get; set; }
    public string? X86AspNetUrl { get; set; }
  }
}
