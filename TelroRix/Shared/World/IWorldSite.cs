/*
 * Style categories for world sites: era, roof shape, building kind and sign kind.
 */
namespace TelroRix.Shared.World
{
    public enum Era { Medieval, Classic, Historicism, Romantic, Modern, Contemporary }

    public enum RoofShape { Flat, Skillion, Gabled, Gambrel, Round, Hipped, Mansard, Pyramidal, Cone, Dome, Onion }

    public enum BuildingKind { Default, House, Church, Public, Shop, Industrial }

    /// <summary>
    /// House and Chalk share Number's value and Slate shares Heritage's, so only three distinct
    /// values exist.
    /// </summary>
    public enum SignKind { Number, Shop, Heritage, House = Number, Chalk = Number, Slate = Heritage }


}
