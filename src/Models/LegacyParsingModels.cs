using System.Numerics;
using TombLib.LevelData;
using TombLib.LevelData.IO;
using TombLib.Utils;
using TombLib.Wad;
using PRJ2_Extractor.Core;

namespace PRJ2_Extractor.Models
{
    public class AnimTex
    {
        public uint Defined;
        public uint FirstTile;
        public uint LastTile;
    }

    public class TexInfo
    {
        public byte X;
        public ushort Y;
        public byte Unused;
        public byte FlipX;
        public byte Right;
        public byte FlipY;
        public byte Bottom;
    }

    public class WasObject
    {
        /// <summary>
        /// Starts empty rather than null, so readers can use Name without a null check.
        /// </summary>
        public string Name = "";
        public ushort SlotType;
        public uint Slot;
        /// <summary>
        /// Each instance gets its own 6x6 grids, so writing to one object's cells never changes
        /// another's.
        /// </summary>
        public short[,] Collision = new short[6, 6];
        public short[,] Mode = new short[6, 6];
        public ushort W;
        public ushort N;
        public ushort E;
        public ushort S;
    }

    /// <summary>A classic (TR1-5) room: its place, sectors and what it holds.</summary>
    public class TrRoom
    {
        /// <summary>World position of the room's corner, 1024 units per sector.</summary>
        public int X, Z;
        /// <summary>Engine Y grows downward, so YBottom is the larger value.</summary>
        public int YBottom, YTop;
        public int NumX, NumZ;
        /// <summary>x-major: sector (x, z) is at x * NumZ + z.</summary>
        public TrSector[] Sectors = Array.Empty<TrSector>();
        /// <summary>Portal vertices are relative to the room's X and Z.</summary>
        public List<TenPortal> Portals = new();
        public List<TenLight> Lights = new();
        public List<TenStatic> Statics = new();
        /// <summary>Each channel 0..1.</summary>
        public Vector3 Ambient;
        /// <summary>-1 means no flip room.</summary>
        public short AlternateRoom = -1;
        public int Flags;
        /// <summary>TR4/TR5 only.</summary>
        public byte AlternateGroup;
    }

    public class TrSector
    {
        public ushort FDindex;
        public ushort BoxIndex;
        public byte RoomBelow;
        /// <summary>Heights in 256-unit clicks, engine Y down; -127 (0x81) marks a wall.</summary>
        public sbyte Floor;
        public byte RoomAbove;
        public sbyte Ceiling;
        /// <summary>Null when the sector has no floordata.</summary>
        public List<ParsedFloorData>? FloorInfo;
    }

    /// <summary>One floordata function of a sector.</summary>
    public class ParsedFloorData
    {
        public int Function;
        public int SubFunction;
        /// <summary>
        /// Portal (1): the room. Slants (2, 3): the X and the Z slope. Triangulation (7-18): the two triangle heights,
        /// then the corner deltas of 00, 01, 10 and 11 (corner digits are X then Z).
        /// </summary>
        public int[] Values = Array.Empty<int>();
        public TrTrigger? Trigger;
    }

    public class TrTrigger
    {
        /// <summary>The trigger type.</summary>
        public int SubFunction;
        /// <summary>Timer in bits 0-7, one-shot in bit 8, code bits in bits 9-13.</summary>
        public ushort Setup;
        public List<TrTriggerAction> Actions = new();
    }

    public class TrTriggerAction
    {
        /// <summary>Bits 10-14 of the action word.</summary>
        public int Type;
        /// <summary>Bits 0-9 of the action word.</summary>
        public ushort Param;
        /// <summary>Whether a second word followed the action; Extra holds it without its continuation bit.</summary>
        public bool HasExtra;
        public ushort Extra;
    }
}
