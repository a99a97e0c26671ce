using MightyLittleGeodesy.Classes;

namespace TelroRix.Shared.World
{
    /// <summary>
    /// Holds an area label at a grid position; Rank sets the order of the labels.
    /// </summary>
    public struct AreaName
    {
        public string Name;
        public double East;
        public double North;
        public int Rank;
    };
    public struct StreetSign
    {
        public string Name;
        /// <summary>
        /// East and North are RT90 grid coordinates, not WGS84 latitude and longitude.
        /// </summary>
        public double East;   // rt90 center
        public double North;
        /// <summary>
        /// The angle is in degrees along the street, so the sign text is drawn parallel to the
        /// street.
        /// </summary>
        public double Angle;  // along-street direction (deg); text reads along it
    }

}
