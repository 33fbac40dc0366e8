using System.Numerics;
using TombLib.IO;
using TombLib.LevelData;
using TombLib.LevelData.Compilers;
using TombLib.LevelData.IO;
using TombLib.Utils;
using TombLib.Wad;
using TombLib.Wad.Catalog;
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
}
