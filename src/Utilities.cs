/*
 * Enums for cross-hatching styles and a section cut's material side.
 */
namespace SpaceClaim.Section
{
    public enum CrossHatchingType {
        Drafting,
        Graphics
    }

    public enum SectionCutMaterialSide {
        Left,
        Right,
        Both,
        Neither
    }
}
