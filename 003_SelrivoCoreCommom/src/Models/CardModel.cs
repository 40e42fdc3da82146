/*
 * Layout of a card: identity, image references, bets per card, lottery parameters, identifying
 * points, and coordinate lists for numbers, blocks, jockers and jocker blocks. It also holds paper
 * size, grid size and three print configurations.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models {
    public class CardModel {
        public string Id { get; set; }
        public string Name { get; set; }
        public string BmpCardLottery { get; set; }
        public string CardImageId { get; set; }
        public int? NumberBetsByCard { get; set; }
        public List<LotteryParam> LotteryParams { get; set; }
        public List<Point> Identify { get; set; }
        public List<NumberCoordinate> NumberCoordinates { get; set; }
        public List<NumberCoordinate> BlockCoordinates { get; set; }
        public List<NumberCoordinate> JockerCoordinates { get; set; }
        public List<NumberCoordinate> JockerBlockCoordinates { get; set; }
        public decimal? PaperPrintWidth { get; set; }
        public decimal? PaperPrintHeight { get; set; }
        public int? Cols { get; set; }
        public int? Rows { get; set; }
        /// <summary>
        /// Screen, card print and A4 print are three separate properties of one type, so each
        /// target can be configured independently.
        /// </summary>
        public PrintCardConfig ScreenCardConfig { get; set; }
        public PrintCardConfig PrintCardConfig { get; set; }
        public PrintCardConfig PrintA4CardConfig { get; set; }
    }
}
