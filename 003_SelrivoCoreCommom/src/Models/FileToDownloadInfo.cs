/*
 * Name, length and integer status of a file to download.
 */
namespace Selrivo.Core.Commom.Models
{
    public class FileToDownloadInfo
    {        
        public string Name { get; set; }
        public long Length { get; set; }
        public int Status { get; set; }
    }
}
