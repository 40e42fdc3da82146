using System.Net.Http;
using Newtonsoft.Json;

namespace Selrivo.Core.Application.Updates
{
  public class Updater
  {
    /// <summary>
    /// Endereço do manifesto; cada programa o toma das suas configurações ao iniciar.
    /// </summary>
    public static string? VersionInfoUrl { get; set; }

    /// <summary>
    /// Baixa o manifesto; null quando não há endereço ou a leitura falha.
    /// </summary>
    public async Task<VersionInfo?> GetRemoteVersionInfoAsync()
    {
      try
      {
        if (string.IsNullOrWhiteSpace(VersionInfoUrl)) return null;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var info = JsonConvert.DeserializeObject<VersionInfo>(await client.GetStringAsync(VersionInfoUrl));
        if (info?.PackUrl != null)
          info.PackUrl = new Uri(new Uri(VersionInfoUrl), info.PackUrl).ToString();
        return info;
      }
      catch (Exception ex)
      {
        Console.WriteLine($"❌ Falha ao obter as informações de versão: {ex.Message}");
        return null;
      }
    }
  }
}
