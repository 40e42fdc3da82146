/*
 * A described lottery parameter with its options, each carrying coordinate points.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models {
    public class LotteryParam {
        public string Description { get; set; }
        public List<Option> Options { get; set; }
    }
}
