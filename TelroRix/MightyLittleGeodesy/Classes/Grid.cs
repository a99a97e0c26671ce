/*
 * Names a coordinate grid; values are implicit, 0 through 2 in declaration order.
 */
namespace MightyLittleGeodesy.Classes
{
    public enum Grid
    {
        RT90,
        WGS84,
        SWEREF99
    }
}
