// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
using TombLib.LevelData.SectorEnums;
using TombLib.LevelData.SectorStructs;
using TombLib.Utils;

namespace TombLib.LevelData.SectorEnums
{
    public enum SectorType
    {
        Floor,
        Wall,
        BorderWall
    }

    [Flags]
    public enum SectorFlags
    {
        None = 0,
        DeathFire = 1,
        Monkey = 2,
        ClimbPositiveZ = 4,
        ClimbNegativeZ = 8,
        ClimbPositiveX = 16,
        ClimbNegativeX = 32,
        Beetle = 64,
        TriggerTriggerer = 128
    }

    /// <summary>The corner that a diagonal split cuts off, or None.</summary>
    public enum DiagonalSplit
    {
        None,
        XnZp,
        XpZp,
        XpZn,
        XnZn
    }

    public enum SectorFace
    {
        Floor,
        Floor_Triangle2,
        Ceiling,
        Ceiling_Triangle2
    }
}

namespace TombLib.LevelData.SectorStructs
{
    /// <summary>A floor or ceiling: its corner heights relative to the room, with Y up.</summary>
    public struct SectorSurface
    {
        public short XnZn, XpZn, XnZp, XpZp;
        public DiagonalSplit DiagonalSplit;
        public bool SplitDirectionIsXEqualsZ;
    }
}

namespace TombLib.LevelData
{
    public sealed class Sector
    {
        public SectorType Type = SectorType.Floor;
        public SectorFlags Flags;
        public SectorSurface Floor;
        public SectorSurface Ceiling;

        public Dictionary<SectorFace, TextureArea> FaceTextures { get; } = new();

        public void SetFaceTexture(SectorFace face, TextureArea area) => FaceTextures[face] = area;
    }
}
