/*
 * Links an optional number key to a Point position.
 */
namespace Selrivo.Core.Commom.Models {
    public class NumberCoordinate {
        public int? Key { get; set; }
        public Point Point { get; set; }
    }

}
