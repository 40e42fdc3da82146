namespace Selrivo.Core.Commom.Models;
/// <summary>
/// Represents a number used in lotteries.
/// </summary>
public class SelrivoNumber {
    /// <summary>
    /// Gets or sets the actual value of the number.
    /// </summary>
    public int? Value { get; set; }

    /// <summary>
    /// Gets or sets the description or text representation of the number.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the color code or name associated with the number.
    /// </summary>
    public string Color { get; set; }
}
