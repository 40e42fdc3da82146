/*
 * Compresses bet files with Brotli and places a four-byte marker in front, then reads them back.
 * CompressToFile writes the marker and then the compressed body, and returns the size of the
 * output. On any failure it deletes the partial output and returns -1. WriteDecompressed reads up
 * to four bytes and compares them with the marker. When they match, the rest of the stream is
 * decompressed. When they do not, those bytes and the remainder are copied unchanged, so
 * uncompressed files pass through.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Selrivo.Core.Commom.Bets
{
    /// <summary>
    /// Compressão Brotli de arquivos de apostas, marcados por um cabeçalho próprio. Na leitura,
    /// arquivos sem o cabeçalho são copiados como estão.
    /// </summary>
    public static class BetFileCompression
    {
        /// <summary>
        /// The marker must be written before the Brotli data, because WriteDecompressed uses it to
        /// decide whether to decompress.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'S', (byte)'P', (byte)'Z', (byte)'1' };

        /// <summary>Comprime o arquivo; devolve o tamanho gerado ou -1 em caso de erro.</summary>
        public static long CompressToFile(string sourcePath, string destinationPath)
        {
            try
            {
                using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                {
                    destination.Write(Magic, 0, Magic.Length);
                    // leaveOpen is true so that disposing the Brotli stream writes its final block
                    // without closing destination; the outer using block closes destination
                    // afterwards.
                    using (var brotli = new BrotliStream(destination, CompressionLevel.Optimal, true))
                    {
                        source.CopyTo(brotli);
                    }
                }

                // The file size is read only after both streams are disposed, so it includes the
                // marker and every flushed byte.
                return new FileInfo(destinationPath).Length;
            }
            catch (Exception)
            {
                // A failed run leaves no truncated file that could later be mistaken for a valid
                // compressed file.
                TryDelete(destinationPath);
                return -1L;
            }
        }

        public static void WriteDecompressed(Stream source, Stream destination)
        {
            var header = new byte[Magic.Length];
            int read = ReadExactly(source, header);

            // A source shorter than the marker, for example 2 bytes, takes the pass-through path
            // and those 2 bytes are written unchanged.
            if (read == Magic.Length && IsMagic(header))
            {
                // leaveOpen keeps the caller's source stream open; the caller still owns both
                // streams.
                using (var brotli = new BrotliStream(source, CompressionMode.Decompress, true))
                {
                    brotli.CopyTo(destination);
                }
                return;
            }

            // sem cabeçalho: devolve os bytes já lidos e copia o resto sem descomprimir
            if (read > 0)
                destination.Write(header, 0, read);
            source.CopyTo(destination);
        }

        private static bool IsMagic(byte[] header)
        {
            for (int i = 0; i < Magic.Length; i++)
            {
                if (header[i] != Magic[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so the loop keeps reading until the
        /// buffer is full or the stream ends, and it returns the count actually read.
        /// </summary>
        private static int ReadExactly(Stream source, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = source.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                    break;
                total += read;
            }
            return total;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // melhor esforço
            }
        }
    }
}
