/*
 * Optional integer X and Y; the only constructor takes both, and either may be null.
 */
namespace Selrivo.Core.Commom.Models;
public class Point {
    public Point(int? x, int? y) {
        X = x;
        Y = y;
    }

    public int? X { get; set; }
    public int? Y { get; set; }

}
