using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.IO;

namespace Selrivo.Core.Database.BlobStorage
{
    /// <summary>
    /// Fabrica do armazenamento de arquivos (RenviTiaConfig:BlobStorage).
    /// </summary>
    public static class StorageFactory
    {
        private static readonly object _lock = new object();
        private static IStorage _current;
        private static IStorage _bets;

        /// <summary>
        /// Storage principal da aplicacao (provedor configurado em RenviTiaConfig:BlobStorage).
        /// </summary>
        public static IStorage Current
        {
            get
            {
                // Double-checked lazy creation; the lock only runs while the instance is still
                // null.
                if (_current == null)
                {
                    lock (_lock)
                    {
                        if (_current == null)
                        {
                            // A missing BlobStorage section makes Create throw here, and every
                            // later access tries again because _current stays null.
                            _current = Create(SingletonPattern<LanlaRiaConfig>.Instance.Settings?.BlobStorage);
                        }
                    }
                }

                return _current;
            }
        }

        /// <summary>
        /// Storage dos desdobramentos (sub-container do storage principal). Cai no
        /// principal quando o container de desdobramentos nao esta configurado.
        /// </summary>
        public static IStorage Bets
        {
            get
            {
                // Settings are read on every access, so a blank BetsContainer returns Current even
                // when _bets was created earlier.
                var settings = SingletonPattern<LanlaRiaConfig>.Instance.Settings?.BlobStorage;
                if (settings == null || string.IsNullOrWhiteSpace(settings.BetsContainer))
                {
                    return Current;
                }

                if (_bets == null)
                {
                    lock (_lock)
                    {
                        if (_bets == null)
                        {
                            _bets = Create(ForBets(settings));
                        }
                    }
                }

                return _bets;
            }
        }

        /// <summary>
        /// Copies the main settings with the container swapped for BetsContainer; the folder
        /// becomes Directory/BetsContainer, or null so FileSystemStorage falls back to its default
        /// root.
        /// </summary>
        private static BlobStorageSettings ForBets(BlobStorageSettings settings)
        {
            return new BlobStorageSettings
            {
                Provider = settings.Provider,
                ConnectionString = settings.ConnectionString,
                Container = settings.BetsContainer,
                Directory = string.IsNullOrWhiteSpace(settings.Directory)
                    ? null
                    : Path.Combine(settings.Directory, settings.BetsContainer),
                ApiAddress = settings.ApiAddress,
                UserName = settings.UserName,
                Password = settings.Password
            };
        }

        /// <summary>
        /// Cria o provedor de armazenamento conforme a configuracao informada.
        /// </summary>
        public static IStorage Create(BlobStorageSettings settings)
        {
            if (settings == null)
            {
                throw new InvalidOperationException(
                    "Secao RenviTiaConfig:BlobStorage nao configurada. Sem ela nao ha onde gravar os desdobramentos.");
            }

            switch (settings.Provider)
            {
                case BlobStorageProviders.Azure:
                    return new AzureBlobStorage(settings.ConnectionString, settings.Container);

                case BlobStorageProviders.FileSystem:
                    return new FileSystemStorage(settings.Directory);

                case BlobStorageProviders.GoogleCloud:
                    // A credencial para o Google Cloud e o caminho informado em ConnectionString
                    // ou, se vazio, a cadeia padrao do SDK (ex.: GOOGLE_APPLICATION_CREDENTIALS).
                    return new GoogleCloudStorage(settings.Container, settings.ConnectionString);

                case BlobStorageProviders.WebApiProxy:
                    // Sem usuario configurado: reaproveita a sessao do banco (WebApiConnection).
                    // Com usuario configurado: storage proprio (sessao dedicada).
                    if (string.IsNullOrWhiteSpace(settings.UserName))
                    {
                        var connection = SingletonPattern<WebApiConnection>.Instance;
                        var apiAddress = string.IsNullOrWhiteSpace(settings.ApiAddress)
                            ? SelrivoEnvironment.WebApiAddress
                            : settings.ApiAddress;
                        apiAddress = apiAddress.TrimEnd('/');
                        if (apiAddress.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                        {
                            apiAddress = apiAddress.Substring(0, apiAddress.Length - "/api".Length);
                        }

                        return new WebApiProxyStorage(
                            apiAddress,
                            connection.GetTokenAsync,
                            connection.InvalidateToken);
                    }

                    // The routes already carry "/api", so a trailing "/api" is dropped here too.
                    var address = settings.ApiAddress?.TrimEnd('/') ?? "";
                    return new WebApiProxyStorage(address.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? address[..^4] : address, settings.UserName, settings.Password);

                default:
                    throw new NotSupportedException($"Provedor de storage nao suportado: {settings.Provider}");
            }
        }

        /// <summary>
        /// Descarta o storage atual.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _current = null;
                _bets = null;
            }
        }
    }
}
