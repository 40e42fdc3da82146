/*
 * Printer settings under an Id; the card and A4 data objects are created by default, so neither
 * starts null.
 */
namespace Selrivo.Core.Commom.Models;

public class Printer {
    public string Id { get; set; }
    public PrinterCardData CardData { get; set; } = new PrinterCardData();
    public PrinterA4Data A4Data { get; set; } = new PrinterA4Data();
}
