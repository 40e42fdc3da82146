/*
 * Jocker entry with an integer key, a name and a list of string values.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models
{
    public class Jocker
    {
        public int Key { get; set; }
        public string Name { get; set; }
        public List<string> Values { get; set; }
    }
}
