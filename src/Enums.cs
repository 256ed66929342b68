/*
 * Numeric choices for blend mode, collider shape, target and kind, outline width and shader kind.
 * In HEOColliderShape, HEOColliderTarget and ShaderType the -1 member sits below zero, so a
 * default int of 0 picks Box, AvatarOnly or Standard, not None or All.
 */
namespace ALVERIX.SolvaZo.AssetGenerator
{
    public enum BlendMode
    {
        Opaque,
        Cutout,
        Fade,
        Transparent,
    }

    public enum HEOColliderShape
    {
        None = -1,
        Box,
        Sphere,
        Mesh,
        Capsule,
        Cylinder
    }

    public enum HEOColliderTarget
    {
        All = -1,
        AvatarOnly = 0,
        SelfPlayerOnly = 1,
    }

    public enum HEOColliderType
    {
        Collider = 0,
        Clickable = 1,
        Area = 2,
        Occulusion = 3,
        ReflectionProbe = 4,
        InView = 5,
    }

    public enum OutlineWidthType
    {
        None,
        WorldCoordinate,
        ScreenCoordinate,
    }

    public enum ShaderType
    {
        None = -1,
        Standard = 0,
        MToon = 1,
        UTS = 2,
        WaterPlane = 3,
        Empty0 = 4,
        Unlit = 5,
        Fur = 6,
        AutodeskInteractive = 7,
        UnlitWF = 8,
        Custom = 9
    }
}
