/*
 * Card print left and top offsets, each defaulting to 20.
 */
namespace Selrivo.Core.Commom.Models;
public class PrinterCardData {
    public decimal MarginLeftToCard { get; set; } = 20;
    public decimal MarginTopToCard { get; set; } = 20;
}
