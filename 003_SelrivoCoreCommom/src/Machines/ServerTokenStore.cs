/*
 * Persists the server token in one file under the machine-wide application data folder. Save wraps
 * the machine id, token, expiry and save time in JSON. On Windows it encrypts this with
 * ProtectedData at LocalMachine scope; elsewhere it writes UTF-8 as is. It writes through a
 * temporary file that is then moved over the target. TryLoad reverses these steps and returns null
 * on any failure, and Delete removes the file while ignoring errors.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Selrivo.Core.Commom.Machines
{
    /// <summary>
    /// Armazenamento local do token do servidor, na pasta do produto em CommonApplicationData
    /// (sub-pasta <c>server</c>). No Windows o conteúdo é protegido via DPAPI.
    /// </summary>
    public static class ServerTokenStore
    {
        private const string FileName = "server-token.dat";

        /// <summary>
        /// Save and TryLoad must use the same entropy bytes; with different bytes, Unprotect fails
        /// and TryLoad returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LanlaRia.ServerToken.v1");

        public static string FilePath
        {
            get
            {
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The path has no per-user part, so every account on the machine reads and writes
                // the same file.
                return Path.Combine(commonAppData, "Bridevan Technologies", "LanlaRia", "server", FileName);
            }
        }

        /// <summary>Grava o token protegido via DPAPI (LocalMachine).</summary>
        public static void Save(string machineId, string token, DateTime expiresAtUtc)
        {
            // Unlike TryLoad and Delete, Save catches nothing, so serialisation, protection and
            // I/O errors reach the caller.
            var stored = new Stored
            {
                MachineId = machineId,
                Token = token,
                ExpiresAtUtc = expiresAtUtc,
                SavedAtUtc = DateTime.UtcNow
            };
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(stored));
            // LocalMachine scope lets any process on the same machine unprotect the data, but a
            // copy taken to another machine cannot be decrypted.
            var bytes = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine)
                : plain;

            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp"; // grava e renomeia: leitor nunca pega arquivo pela metade
            File.WriteAllBytes(tmp, bytes);
            // overwrite: true replaces an existing token in a single move.
            File.Move(tmp, path, overwrite: true);
        }

        /// <summary>Lê o token armazenado; null se não existe ou não pôde ser lido/desprotegido.</summary>
        public static Stored? TryLoad()
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return null;

                var bytes = File.ReadAllBytes(path);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);

                return JsonConvert.DeserializeObject<Stored>(Encoding.UTF8.GetString(bytes));
            }
            catch
            {
                // Failures covered here include missing access, data that cannot be unprotected on
                // this machine, and invalid JSON.
                return null;
            }
        }

        public static void Delete()
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch
            {
                // melhor esforço
            }
        }

        public sealed class Stored
        {
            /// <summary>
            /// A JSON document that lacks a field leaves these defaults as empty strings.
            /// </summary>
            public string MachineId { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
            public DateTime ExpiresAtUtc { get; set; }
            public DateTime SavedAtUtc { get; set; }

        }
    }
}
