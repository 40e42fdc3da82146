/*
 * One award level: a level number, a description, and integer lists for number awards and jocker
 * awards.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models
{
    public class AwardLevelParam
    {
        public string Description { get; set; }

        public List<int> NumberAwards { get; set; }
        public List<int> JockerAwards { get; set; }
        public int Level { get; set; }
    }
}
