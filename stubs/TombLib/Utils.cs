// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
using System.Numerics;
using TombLib.LevelData;

namespace TombLib.Utils;

public enum BlendMode : byte
{
    Normal = 0,
    AlphaTest = 1,
    Additive = 2
}

/// <summary>A texture and the coordinates of a face's corners in it, in pixels.</summary>
public struct TextureArea
{
    public LevelTexture? Texture;
    public Vector2 TexCoord0, TexCoord1, TexCoord2, TexCoord3;
    public BlendMode BlendMode;
    public bool DoubleSided;
}
