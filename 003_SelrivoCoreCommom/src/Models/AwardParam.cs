/*
 * Award settings for one entry: description, number and jocker award lists, how many numbers and
 * jockers are drawn, an index, and nested award levels.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models
{
    public class AwardParam
    {
        public string Description { get; set; }
        public List<int> Awards { get; set; }
        public List<int> JockerAwards { get; set; }
        public int AmountDrawn { get; set; }
        public int JockerAmountDrawn { get; set; }
        public int Index { get; set; }
        public List<AwardLevelParam> AwardLevelParams { get; set; }
    }
}
