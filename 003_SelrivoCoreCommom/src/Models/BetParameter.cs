/*
 * Pairs a parameter description with the description of its chosen option.
 */
namespace Selrivo.Core.Commom.Models {
    public class BetParameter {
        public string ParamOptionDescription { get; set; }
        public string ParamDescription { get; set; }
    }
}
