/*
 * One manual entry: title, description, link and an integer sort order.
 */
namespace Selrivo.Core.Commom.Models
{
    public class ManualParam
    {
        public string Description { get; set; }
        public string Title { get; set; }
        public string Link { get; set; }
        public int Order { get; set; }
    }    
}
