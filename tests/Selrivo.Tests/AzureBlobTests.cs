using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database.BlobStorage;
using Selrivo.Core.DatabaseInterfaces;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// AzureBlobStorage contra o Azurite (pacote npm instalado em tests/node_modules pelo .ci/run).
/// </summary>
public class AzureBlobTests
{
    /// <summary>
    /// Lazy starts Azurite once for the whole test run, on the first read of Value, and every test
    /// then shares that one instance.
    /// </summary>
    static readonly Lazy<string> ConnectionString = new(StartAzurite);

    static string StartAzurite()
    {
        // Binding port 0 makes the OS pick a free port, which is released again so Azurite can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var azurite = Path.Combine(WebApiStandIn.RepoRoot, "tests", "node_modules", ".bin", "azurite-blob");
        Assert.True(File.Exists(azurite), "Azurite nao instalado: (cd tests && npm install)");
        var location = Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"));
        var process = Process.Start(new ProcessStartInfo(azurite)
        {
            ArgumentList = { "--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--location", location, "--silent", "--skipApiVersionCheck" },
            RedirectStandardOutput = true,
        });
        // Redirected output has to be drained, or a full pipe buffer could block the child
        // process.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        // Kills the whole process tree at exit, so Azurite does not outlive the test host.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };
        // Polls up to 100 times at 200 ms, about 20 s, until the port accepts a connection. If it
        // never does, the loop ends without an error and the test fails later.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch { Thread.Sleep(200); }
        }
        // Conta e chave de desenvolvimento publicadas do Azurite.
        return "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
               "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
               $"BlobEndpoint=http://127.0.0.1:{port}/devstoreaccount1;";
    }

    [Fact]
    public void UploadListDownloadAndDeleteThroughTheAzureProvider()
    {
        var storage = StorageFactory.Create(new BlobStorageSettings
        {
            Provider = BlobStorageProviders.Azure, ConnectionString = ConnectionString.Value, Container = "covers-tests"
        });
        var name = $"covers/GreeAlg/{Guid.NewGuid():N}_8.dat";
        var content = new MemoryStream(Encoding.UTF8.GetBytes("31\n62\n"));
        // The stream is left positioned at its end, so the download check only passes if the
        // upload sends the content from the start.
        content.Seek(0, SeekOrigin.End);
        storage.UploadObject(name, "text/plain", content);

        var read = new MemoryStream();
        storage.DownloadObject(name, read);
        Assert.Equal("31\n62\n", Encoding.UTF8.GetString(read.ToArray()));
        // The prefix is the folder plus only the first 8 characters of the file name, so listing
        // must match a partial name. The 6 bytes are "31\n62\n".
        var listed = Assert.Single(((IStorageListing)storage).ListObjectsWithSize(Path.GetDirectoryName(name) + "/" + Path.GetFileName(name)[..8]));
        Assert.Equal((name, 6L), (listed.Path, listed.SizeBytes));

        var metadata = (IStorageMetadata)storage;
        Assert.Throws<StorageObjectExistsException>(() => metadata.UploadObject(name, "text/plain", new MemoryStream(new byte[1]),
            new Dictionary<string, string> { ["cost"] = "8" }, overwrite: false));

        storage.RemoveObject(name);
        // Once the object is removed, both download and metadata report a missing object as
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => storage.DownloadObject(name, new MemoryStream()));
        Assert.Throws<FileNotFoundException>(() => metadata.GetMetadata(name));
    }
}
