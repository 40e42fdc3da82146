/*
 * Numeric layout settings for drawing a card: scale, text font and text box, margins, column and
 * row distances, box size, adjustments, and MmToPixelsFactor. It also holds paper size, card
 * column and row counts, display angles and per-block positions. Every member is nullable, so code
 * reading it must handle unset values.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Models
{
    public class PrintCardConfig
    {
        public decimal? PrintScaleFactor { get; set; }
        public decimal? TextFontHeigth { get; set; }
        public bool? TextFontBold { get; set; }
        public decimal? TextRectHeight { get; set; }
        public decimal? TextRectWidth { get; set; }
        public decimal? TextMarginLeft { get; set; }
        public decimal? TextMarginTop { get; set; }
        public decimal? ColDist { get; set; }
        public decimal? RowDist { get; set; }
        public decimal? RectHeight { get; set; }
        public decimal? RectWidth { get; set; }
        public decimal? TopMargin { get; set; }
        public decimal? LeftMargin { get; set; }
        public decimal? AdjustTop { get; set; }
        public decimal? AdjustLeft { get; set; }
        public decimal? MmToPixelsFactor { get; set; }
        public decimal? PaperPrintWidth { get; set; }
        public decimal? PaperPrintHeight { get; set; }
        public int? CardsCols { get; set; }
        public int? CardsRows { get; set; }
        public int? DisplayAngle { get; set; }
        public int? DisplayMobileAngle { get; set; }
        public List<CardBlockPosition> BlockPositions { get; set; }
    }
}
