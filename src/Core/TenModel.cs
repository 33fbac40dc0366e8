/*
 * Plain data classes hold a decoded TEN level: rooms with geometry buckets, portals, sectors,
 * lights, statics and volumes, plus items, cameras, sinks, sound sources, event sets and texture
 * atlases. Reference fields start as empty arrays, lists or strings, so code can iterate over them
 * without null checks. TenExporter reads these fields directly and relies on their layout
 * conventions: x-major sector arrays, flat portal vertex arrays and room flag bits.
 */
using System.Numerics;

namespace PRJ2_Extractor.Core;

// Data model decoded from a TEN level.

public sealed class TenPolygon
{
    /// <summary>
    /// Each index refers to the owning room's Positions array.
    /// </summary>
    public int[] Indices = Array.Empty<int>();
    public int Shape;
    public Vector2[] Uv = Array.Empty<Vector2>();
    public int AnimatedSequence;
    public int AnimatedFrame;
    public Vector3 Normal;
}

/// <summary>One render bucket: polygons sharing a texture and blend mode.</summary>
public sealed class TenBucket
{
    public int Texture;
    public byte BlendMode;
    public int Material;
    public bool Animated;
    public List<TenPolygon> Polygons = new();
}

/// <summary>
/// A portal: a quadrilateral of vertices, its normal and the room on the other side.
/// </summary>
public sealed class TenPortal
{
    /// <summary>
    /// Negative or out-of-range numbers, and numbers below the owning room's index, are skipped
    /// when portals are added.
    /// </summary>
    public short RoomNumber;                   // the adjacent room
    /// <summary>
    /// Only values of exactly ±1 on one axis are turned into a portal direction; Y takes precedence
    /// over Z, and Z over X.
    /// </summary>
    public int NormalX, NormalY, NormalZ;
    /// <summary>
    /// Vertex v occupies entries v*3 to v*3+2; portal areas use only the x and z entries.
    /// </summary>
    public int[] Vertices = new int[12];       // 4 vertices (x, y, z)
}

/// <summary>One 1024-unit cell of a room.</summary>
public sealed class TenSector
{
    public int[] FloorPortal = new int[2];
    public int[] CeilingPortal = new int[2];
    /// <summary>
    /// Each plane array is passed, along with its split angle, to TenSectors.Decode;
    /// FloorPlane[0].Z of a full-wall sector also sets the room's base height.
    /// </summary>
    public Vector3[] FloorPlane = new Vector3[2];
    public Vector3[] CeilingPlane = new Vector3[2];
    public float FloorSplitAngle;
    public float CeilingSplitAngle;
    public int SidePortal;
    /// <summary>
    /// Passed to ReadTrigger when triggers are exported.
    /// </summary>
    public int TriggerIndex;
    public int PathfindingBoxId;
    public int Material;
    /// <summary>
    /// These booleans, together with the climb and mark flags, are OR'd into TombLib sector flags.
    /// </summary>
    public bool Death, Monkeyswing;
    public bool ClimbNorth, ClimbSouth, ClimbEast, ClimbWest;
    public bool MarkTriggerer, MarkBeetle;
    public bool Stopper;
}

public sealed class TenLight
{
    public int X, Y, Z;
    public float Dx, Dy, Dz;
    public float R, G, B, Intensity;
    public float In;
    public float Out, Length, Cutoff;
    public byte Type;
    public bool CastShadows;
}

public sealed class TenStatic
{
    public int X, Y, Z;
    public ushort RotY, RotX, RotZ;
    public float Scale;
    public ushort Flags;
    public Vector4 Color;
    public ushort Slot;
    public short HitPoints;
    public string Name = "";
}

public sealed class TenVolume
{
    public string Name = "";
    public int Type;
    public Vector3 Position;
    public Vector3 Scale;
    public Vector4 Orientation;            // quaternion
    public bool Enabled;
    public bool DetectInAdjacentRooms;
    public int EventSetIndex;
}

public sealed class TenRoom
{
    /// <summary>
    /// Divided by 1024 with integer division to give the room position.
    /// </summary>
    public int X, Z;                       // world position, 1024 units per sector
    /// <summary>
    /// BottomHeight, negated, is the default room Y when no sector is a full wall.
    /// </summary>
    public int BottomHeight, TopHeight;
    public int XSize, ZSize;
    public Vector3[] Positions = Array.Empty<Vector3>();
    public Vector3[] Colors = Array.Empty<Vector3>();
    public Vector3[] Effects = Array.Empty<Vector3>();
    public List<TenBucket> Buckets = new();
    public List<TenPortal> Portals = new();
    /// <summary>
    /// Holds XSize * ZSize sectors, and sector (x, z) is at x * ZSize + z.
    /// </summary>
    public TenSector[] Sectors = Array.Empty<TenSector>();
    /// <summary>
    /// Bit 1 means rain, 4 snow, 8 horizon, 32 outside, 128 no lensflare, 2048 damage and 4096
    /// cold.
    /// </summary>
    public int Flags;
    public Vector3 Ambient;
    public List<TenLight> Lights = new();
    public string Name = "";
    public List<string> Tags = new();
    /// <summary>
    /// -1 means the room has no flip partner.
    /// </summary>
    public int FlippedRoom = -1;
    public List<TenStatic> Statics = new();
    public int MeshEffect, ReverbType;
    public List<TenVolume> Volumes = new();
    /// <summary>
    /// Copied into the AlternateGroup of both rooms of a flip pair.
    /// </summary>
    public int FlipNumber;
}

public sealed class TenItem
{
    public short ObjectNumber, Room;
    public int X, Y, Z;
    public short RotY, RotX, RotZ;
    public Vector4 Color;
    public short TriggerFlags, Flags;
    public string Name = "";
}

public sealed class TenAiObject
{
    public short ObjectNumber, Room;
    public int X, Y, Z;
    public short RotY, RotX, RotZ;
    public short TriggerFlags;
    public short Flags;
    public int BoxNumber;
    public string Name = "";
}

public sealed class TenCamera
{
    public int X, Y, Z, Room, Flags;
    public string Name = "";
    public int Speed;
}

public sealed class TenFlybyCamera
{
    public int X, Y, Z;
    public int TargetX, TargetY, TargetZ;
    public int Sequence, Camera;
    public short Fov, Roll;
    public short Timer, Speed, Flags;
    public int Room;
    public int DofMode;
    public float DofDistance, DofRange, DofStrength;
}

public sealed class TenSink
{
    public int X, Y, Z, Strength, BoxIndex;
    public string Name = "";
}

public sealed class TenSoundSource
{
    public int X, Y, Z, SoundId, Flags;
    public string Name = "";
}

/// <summary>One event of a trigger.</summary>
public sealed class TenEvent
{
    public int Type;
    public int Mode;
    public int CallCounter;
    public bool Enabled;
    public string Function = "";
    public string Data = "";
}

/// <summary>A named group of events.</summary>
public sealed class TenEventSet
{
    public string Name = "";
    public int Activators;
    public List<TenEvent> Events = new();
}

/// <summary>One texture atlas of the level.</summary>
public sealed class TenAtlas
{
    public int Width, Height;
    public byte[] ColorMap = Array.Empty<byte>();
}
