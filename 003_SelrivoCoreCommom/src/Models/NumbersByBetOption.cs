/*
 * Pairs a count per bet with its decimal cost.
 */
namespace Selrivo.Core.Commom.Models;
public class NumbersByBetOption {
    public int Value { get; set; }

    public decimal Cost { get; set; }
}
