using PRJ2_Extractor.Models;
using TombLib;
using TombLib.LevelData;
using TombLib.LevelData.IO;

namespace PRJ2_Extractor.Core;

/// <summary>
/// Translates a classic Tomb Raider 1-5 or TRNG level into a TombLib in-memory level and saves it as Tomb Editor
/// .prj2: the classic counterpart of <see cref="TenExporter"/>.
/// </summary>
public static class TrExporter
{
    /// <summary>
    /// Rooms first, then flip links, portals and objects that refer to them, then triggers and the texture atlas.
    /// Warnings are only appended to the caller's list.
    /// </summary>
    public static Level BuildLevel(TrLevel tr, string prj2FilePath, string? atlasPath, List<string> warnings)
    {
        var level = new Level();
        level.Settings.GameVersion = tr.IsNg ? TRVersion.Game.TRNG : tr.Game switch
        {
            1 => TRVersion.Game.TR1,
            2 => TRVersion.Game.TR2,
            3 => TRVersion.Game.TR3,
            4 => TRVersion.Game.TR4,
            _ => TRVersion.Game.TR5,
        };
        level.Settings.LevelFilePath = prj2FilePath;

        // Array index equals the level's room index, as in TenExporter.
        var rooms = new Room[tr.Rooms.Length];
        for (int i = 0; i < rooms.Length; i++)
            level.Rooms[i] = rooms[i] = BuildRoom(level, tr, i);

        for (int i = 0; i < rooms.Length; i++)
        {
            int flipped = tr.Rooms[i].AlternateRoom;
            if (flipped < 0 || flipped >= rooms.Length) continue;
            rooms[i].AlternateRoom = rooms[flipped];
            // Only TR4 and TR5 flip rooms by group.
            if (tr.Game >= 4)
                rooms[i].AlternateGroup = rooms[flipped].AlternateGroup = tr.Rooms[i].AlternateGroup;
        }

        // Cameras and sinks share one list: the entries that an UnderwaterCurrent action names are sinks.
        HashSet<int> sinkSet = tr.SinkIndices();
        List<int> cameraIndices = Enumerable.Range(0, tr.Cameras.Count).Where(i => !sinkSet.Contains(i)).ToList();
        List<int> sinkIndices = Enumerable.Range(0, tr.Cameras.Count).Where(sinkSet.Contains).ToList();

        // Portals and objects go through the TombEngine path's own code, on a TombEngine view of the level.
        var view = new TenLevel
        {
            Rooms = tr.Rooms.Select(r => new TenRoom
            {
                X = r.X, Z = r.Z, BottomHeight = r.YBottom, TopHeight = r.YTop, XSize = r.NumX, ZSize = r.NumZ,
                Portals = r.Portals, Lights = r.Lights, Statics = r.Statics
            }).ToList(),
            Items = tr.Items,
            AiObjects = tr.AiObjects,
            Cameras = cameraIndices.Select(i => tr.Cameras[i]).ToList(),
            FlybyCameras = tr.FlybyCameras,
            // A sink keeps its current's strength in the room field and its box in the flag word.
            Sinks = sinkIndices.Select(i => new TenSink
            {
                X = tr.Cameras[i].X, Y = tr.Cameras[i].Y, Z = tr.Cameras[i].Z, Strength = tr.Cameras[i].Room, BoxIndex = tr.Cameras[i].Flags
            }).ToList(),
            SoundSources = tr.SoundSources,
        };
        TenExporter.AddPortals(level, view, rooms, warnings);

        var registry = new ObjectRegistry();
        TenObjects.Add(view, rooms, registry, warnings);
        // Triggers name cameras and sinks by their index in the shared list.
        Renumber(registry.Cameras, cameraIndices);
        Renumber(registry.Sinks, sinkIndices);

        // TRNG script ids of statics, keyed by room and the static's index in that room; TenObjects adds a room's
        // statics first, in order.
        foreach (var ((roomIndex, staticIndex), id) in tr.Ng?.StaticScriptIds() ?? new())
            if ((uint)roomIndex < (uint)rooms.Length &&
                rooms[roomIndex].Objects.OfType<StaticInstance>().ElementAtOrDefault(staticIndex) is { } instance)
                instance.ScriptId = id;

        TriggerExporter.Export(tr, rooms, registry, warnings);

        if (atlasPath != null)
            TenTextures.Register(level, atlasPath, warnings);
        return level;
    }

    private static void Renumber<T>(Dictionary<int, T> byListIndex, List<int> originalIndices)
    {
        var entries = byListIndex.ToList();
        byListIndex.Clear();
        foreach (var (index, value) in entries)
            byListIndex[originalIndices[index]] = value;
    }

    private static Room BuildRoom(Level level, TrLevel tr, int index)
    {
        TrRoom t = tr.Rooms[index];
        var room = new Room(level, t.NumX, t.NumZ, t.Ambient * 2.0f, $"Room{index}", (short)(t.YBottom - t.YTop));
        // World units to sectors, as TenExporter places rooms; the room stands at its lowest point.
        room.Position = new VectorInt3(t.X / 1024, -t.YBottom, t.Z / 1024);

        // The room flag bits of room_geometry.asc that RoomProperties has a value for.
        var p = room.Properties;
        if ((t.Flags & 1) != 0) p.Type = RoomType.Water;
        if (tr.Game >= 2)
        {
            p.FlagHorizon = (t.Flags & 8) != 0;
            p.FlagOutside = (t.Flags & 32) != 0;
        }
        if (tr.Game >= 4)
        {
            p.FlagNoLensflare = (t.Flags & 128) != 0;
            p.FlagDamage = (t.Flags & 2048) != 0;
            p.FlagCold = (t.Flags & 4096) != 0;
        }

        for (int x = 0; x < t.NumX; x++)
            for (int z = 0; z < t.NumZ; z++)
                ApplySector(room, tr, t, x, z);
        return room;
    }

    private static void ApplySector(Room room, TrLevel tr, TrRoom t, int x, int z)
    {
        TrSector s = t.Sectors[x * t.NumZ + z];
        Sector ts = room.Sectors[x, z];
        var info = s.FloorInfo ?? new List<ParsedFloorData>();

        foreach (ParsedFloorData fd in info)
            ts.Flags |= fd.Function switch
            {
                5 => SectorEnums.SectorFlags.DeathFire,
                6 => ((fd.SubFunction & 1) != 0 ? SectorEnums.SectorFlags.ClimbPositiveZ : 0)
                     | ((fd.SubFunction & 2) != 0 ? SectorEnums.SectorFlags.ClimbPositiveX : 0)
                     | ((fd.SubFunction & 4) != 0 ? SectorEnums.SectorFlags.ClimbNegativeZ : 0)
                     | ((fd.SubFunction & 8) != 0 ? SectorEnums.SectorFlags.ClimbNegativeX : 0),
                19 => SectorEnums.SectorFlags.Monkey,
                20 when tr.Game >= 4 => SectorEnums.SectorFlags.TriggerTriggerer,
                21 when tr.Game == 4 => SectorEnums.SectorFlags.Beetle,
                _ => 0,
            };

        // -127 (0x81) marks a wall; walls keep their flags but get no heights, as in TenExporter.
        if (s.Floor == -127 || s.Ceiling == -127)
        {
            bool border = x == 0 || z == 0 || x == t.NumX - 1 || z == t.NumZ - 1;
            ts.Type = border ? SectorEnums.SectorType.BorderWall : SectorEnums.SectorType.Wall;
            return;
        }

        // Engine Y (down, in units) of corners 00, 01, 10 and 11, the digits being X then Z.
        int[] floor = { s.Floor * 256, s.Floor * 256, s.Floor * 256, s.Floor * 256 };
        int[] ceiling = { s.Ceiling * 256, s.Ceiling * 256, s.Ceiling * 256, s.Ceiling * 256 };
        bool floorXEqualsZ = true, ceilingXEqualsZ = true;
        foreach (ParsedFloorData fd in info)
        {
            switch (fd.Function)
            {
                case 2 when fd.Values.Length == 2:
                    FloorSlant(floor, fd.Values[0] * 256, fd.Values[1] * 256);
                    break;
                case 3 when fd.Values.Length == 2:
                    CeilingSlant(ceiling, fd.Values[0] * 256, fd.Values[1] * 256);
                    break;
                case >= 7 and <= 18 when fd.Values.Length == 6:
                    // Functions 7, 8 and 11-14 shape the floor, 9, 10 and 15-18 the ceiling.
                    bool isCeiling = fd.Function is 9 or 10 or >= 15;
                    int[] corners = isCeiling ? ceiling : floor;
                    int max = fd.Values.Skip(2).Max();
                    // The corner with the largest delta stays at the sector's height; the others move away from the
                    // room's inside by their difference, in clicks.
                    for (int c = 0; c < 4; c++)
                        corners[c] += (max - fd.Values[2 + c]) * 256 * (isCeiling ? -1 : 1);
                    // 7, 9, 11, 12, 15 and 16 split northwest to southeast: with X north and Z west, from corner 11
                    // to 00, the X == Z diagonal.
                    bool xEqualsZ = fd.Function is 7 or 9 or 11 or 12 or 15 or 16;
                    if (isCeiling) ceilingXEqualsZ = xEqualsZ;
                    else floorXEqualsZ = xEqualsZ;
                    break;
            }
        }

        // Engine Y to heights relative to the room with Y up.
        short Height(int engineY) => (short)(-engineY - room.Position.Y);
        ts.Type = SectorEnums.SectorType.Floor;
        ts.Floor.XnZn = Height(floor[0]); ts.Floor.XnZp = Height(floor[1]);
        ts.Floor.XpZn = Height(floor[2]); ts.Floor.XpZp = Height(floor[3]);
        ts.Ceiling.XnZn = Height(ceiling[0]); ts.Ceiling.XnZp = Height(ceiling[1]);
        ts.Ceiling.XpZn = Height(ceiling[2]); ts.Ceiling.XpZp = Height(ceiling[3]);
        ts.Floor.SplitDirectionIsXEqualsZ = floorXEqualsZ;
        ts.Ceiling.SplitDirectionIsXEqualsZ = ceilingXEqualsZ;
    }

    /// <summary>
    /// floordata.asc's floor slant, on engine Y: a positive X slope is added to corners 00 and 01, a negative one
    /// subtracted from 10 and 11; a positive Z slope is added to 00 and 10, a negative one subtracted from 01 and 11.
    /// </summary>
    private static void FloorSlant(int[] y, int xSlope, int zSlope)
    {
        if (xSlope > 0) { y[0] += xSlope; y[1] += xSlope; } else { y[2] -= xSlope; y[3] -= xSlope; }
        if (zSlope > 0) { y[0] += zSlope; y[2] += zSlope; } else { y[1] -= zSlope; y[3] -= zSlope; }
    }

    /// <summary>
    /// floordata.asc's ceiling slant, on engine Y: a positive X slope is subtracted from corners 10 and 11, a negative
    /// one added to 00 and 01; a positive Z slope is subtracted from 00 and 10, a negative one added to 01 and 11.
    /// </summary>
    private static void CeilingSlant(int[] y, int xSlope, int zSlope)
    {
        if (xSlope > 0) { y[2] -= xSlope; y[3] -= xSlope; } else { y[0] += xSlope; y[1] += xSlope; }
        if (zSlope > 0) { y[0] -= zSlope; y[2] -= zSlope; } else { y[1] += zSlope; y[3] += zSlope; }
    }

    /// <summary>Builds the level, saves it as .prj2 and returns the warnings.</summary>
    public static List<string> Export(TrLevel tr, string prj2FilePath, string? atlasPath)
    {
        var warnings = new List<string>();
        var level = BuildLevel(tr, prj2FilePath, atlasPath, warnings);
        Prj2Writer.SaveToPrj2(prj2FilePath, level, null);
        return warnings;
    }
}
