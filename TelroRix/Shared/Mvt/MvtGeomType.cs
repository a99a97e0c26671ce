/*
 * Geometry kinds for tile features; Line aliases LineString, both with value 2.
 */
namespace TelroRix.Shared.Mvt
{
    public enum MvtGeomType { Unknown, Point, LineString, Polygon, Line = LineString }

}
