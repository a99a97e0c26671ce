/*
 * Kinds of cloth and primitive shape for figures; Plain is an alias of None.
 */
namespace TelroRix.Shared.Figures
{
    public enum ClothKind { None, Linen, Twill, Wool, Leather, Felt, Wood, Skin, Plain = None }

    public enum Shape { Empty, Sphere, Capsule, Cylinder, Cube, Mesh }
}
