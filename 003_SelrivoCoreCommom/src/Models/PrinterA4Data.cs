/*
 * A4 print offsets that both default to 20, and four line toggles that all default to true.
 */
namespace Selrivo.Core.Commom.Models;
public class PrinterA4Data {
    public decimal MarginLeftToA4 { get; set; } = 20;
    public decimal MarginTopToA4 { get; set; } = 20;
    public bool PrintLine1 { get; set; } = true;
    public bool PrintLine2 { get; set; } = true;
    public bool PrintLine3 { get; set; } = true;
    public bool PrintLine4 { get; set; } = true;
}
