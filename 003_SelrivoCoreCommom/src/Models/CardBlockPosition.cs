/*
 * Placement of one block on a card: optional decimal X/Y, column and row, and column and row
 * lengths.
 */
namespace Selrivo.Core.Commom.Models {
    public class CardBlockPosition {
        public decimal? X { get; set; }
        public decimal? Y { get; set; }
        public int? Col { get; set; }
        public int? Row { get; set; }
        public int? ColsLength { get; set; }
        public int? RowsLength { get; set; }
    }
}
