/*
 * Start runs DownloadAsync on a pool task. FileName is set before DownloadStarted, and Length and
 * DownloadedLength grow while the body streams, so a caller can poll them. The outcome comes only
 * as DownloadFinished, DownloadCancelled or ExceptionHappened, each raised on that task. Cancel
 * trips the one token shared by the request and every read.
 */
using System.Net.Http;
using Selrivo.Core.Application.Updates;

namespace UpdateClient
{
  /// <summary>
  /// Baixa o pacote do manifesto (VersionInfo.PackUrl) para a pasta de pacotes, numa tarefa à parte.
  /// </summary>
  public class PackDownloader
  {
    readonly VersionInfo _versionInfo;
    readonly string _localPacks;
    readonly CancellationTokenSource _cancel = new();

    public event EventHandler? DownloadStarted;
    public event EventHandler? DownloadFinished;
    public event EventHandler? DownloadCancelled;
    public event EventHandler? ExceptionHappened;

    public string? FileName { get; private set; }
    public Exception? InnerException { get; private set; }
    public long Length { get; private set; }
    public long DownloadedLength { get; private set; }

    public PackDownloader(VersionInfo versionInfo, string? localPacks)
    {
      _versionInfo = versionInfo;
      _localPacks = string.IsNullOrWhiteSpace(localPacks) ? Path.GetTempPath() : localPacks!;
    }

    public void Start()
    {
      Task.Run(DownloadAsync);
    }

    public void Cancel()
    {
      _cancel.Cancel();
    }

    private async Task DownloadAsync()
    {
      try
      {
        if (string.IsNullOrWhiteSpace(_versionInfo.PackUrl))
          throw new InvalidOperationException("O manifesto não indica o pacote da atualização.");

        var url = new Uri(_versionInfo.PackUrl);
        Directory.CreateDirectory(_localPacks);
        // The local name is the last segment of the URL path, without the query. For example, a
        // path /packs/app-2.zip?x=1 saves app-2.zip in the packs folder.
        FileName = Path.Combine(_localPacks, Path.GetFileName(url.LocalPath));
        DownloadStarted?.Invoke(this, EventArgs.Empty);

        using (var client = new HttpClient())
        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
        {
          response.EnsureSuccessStatusCode();
          // Without a Content-Length header, Length stays 0, which a progress reader has to treat
          // as unknown.
          Length = response.Content.Headers.ContentLength ?? 0;

          using var input = await response.Content.ReadAsStreamAsync();
          using var output = File.Create(FileName);
          var buffer = new byte[81920];
          int read;
          while ((read = await input.ReadAsync(buffer, 0, buffer.Length, _cancel.Token)) > 0)
          {
            await output.WriteAsync(buffer, 0, read);
            DownloadedLength += read;
          }
        }

        DownloadFinished?.Invoke(this, EventArgs.Empty);
      }
      catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
      {
        // The filter sends only cancellations caused by Cancel here. An HttpClient timeout, which
        // also throws an OperationCanceledException, goes to ExceptionHappened.
        DownloadCancelled?.Invoke(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        InnerException = ex;
        ExceptionHappened?.Invoke(this, EventArgs.Empty);
      }
    }
  }
}
