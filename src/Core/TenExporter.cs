/*
 * Converts a decoded TEN level into a TombLib Level and saves it as a Tomb Editor .prj2 file.
 * BuildLevel first builds one Room per TEN room, keeping the same index, and stores them in
 * level.Rooms. It then links flip rooms and adds portals, and places objects into an
 * ObjectRegistry that is passed on to trigger export. When textures are requested, it also
 * registers atlases in a folder beside the output file and applies them to room faces. Problems
 * are appended to a caller-supplied warnings list instead of stopping the build, and Export is the
 * entry point that builds the level and then writes it.
 */
using System.Numerics;
using TombLib;
using TombLib.LevelData;
using TombLib.LevelData.IO;

namespace PRJ2_Extractor.Core;

/// <summary>
/// Translates a decoded TEN level into a TombLib in-memory level and saves it as Tomb Editor
/// .prj2.
/// </summary>
public static class TenExporter
{
    /// <summary>
    /// Appends every problem to warnings; passing textures = false skips atlas files and face
    /// texturing entirely.
    /// </summary>
    public static Level BuildLevel(TenLevel ten, string prj2FilePath, List<string> warnings, bool textures = true)
    {
        var level = new Level();
        level.Settings.GameVersion = TRVersion.Game.TombEngine;
        level.Settings.LevelFilePath = prj2FilePath;

        // Indices in this array match TEN room indices, which flip links, portals and the trigger
        // callbacks all rely on.
        var rooms = new Room[ten.Rooms.Count];
        for (int i = 0; i < ten.Rooms.Count; i++)
            rooms[i] = BuildRoom(level, ten.Rooms[i], i, warnings);

        // Link alternate (flip) rooms.
        for (int i = 0; i < rooms.Length; i++) level.Rooms[i] = rooms[i];
        for (int i = 0; i < ten.Rooms.Count; i++)
        {
            var tr = ten.Rooms[i];
            // The default FlippedRoom of -1 means no flip room, and indices outside the room list
            // are ignored; both rooms of a pair get the same AlternateGroup.
            if (tr.FlippedRoom < 0 || tr.FlippedRoom >= rooms.Length) continue;
            rooms[i].AlternateRoom = rooms[tr.FlippedRoom];
            rooms[i].AlternateGroup = (short)tr.FlipNumber;
            rooms[tr.FlippedRoom].AlternateGroup = (short)tr.FlipNumber;
        }

        // Room-to-room connectivity as TombLib portals.
        AddPortals(level, ten, rooms, warnings);

        var registry = new ObjectRegistry();
        TenObjects.Add(ten, rooms, registry, warnings);

        // The sector lookup uses the same x-major layout as ApplySector (index x * ZSize + z), so
        // a room with ZSize 4 reads sector (2,1) at index 9.
        TriggerExporter.ExportCore(rooms, ten.Rooms.Count,
            r => (ten.Rooms[r].XSize, ten.Rooms[r].ZSize),
            (r, x, z) => ten.ReadTrigger(ten.Rooms[r].Sectors[x * ten.Rooms[r].ZSize + z].TriggerIndex),
            false, true, registry, warnings);
        if (textures)
        {
            // For "levels/a.prj2" this gives "<full path of levels>/a_textures"; "." is used when
            // the directory cannot be determined.
            string folder = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(prj2FilePath)) ?? ".",
                Path.GetFileNameWithoutExtension(prj2FilePath) + "_textures");
            var roomTextures = TenTextures.RegisterAtlases(level, ten.RoomAtlases, folder, "room", warnings);
            var animatedTextures = TenTextures.RegisterAtlases(level, ten.AnimatedAtlases, folder, "animated", warnings);
            var stats = TenTextures.Apply(ten, rooms, roomTextures, animatedTextures, warnings);
            // Texturing statistics are reported through the warnings list, with an "Info:" prefix.
            warnings.Add($"Info: {stats.FacesTextured} of {stats.Faces} room faces textured " +
                         $"({stats.FacesWithoutPolygon} faces have no polygon, " +
                         $"{stats.PolygonsUnmatched} of {stats.Polygons} polygons matched no face, " +
                         $"{stats.MissingAtlas} faces lack an atlas).");
        }
        return level;
    }

    /// <summary>
    /// Ambient is doubled before it is passed to the Room constructor, and a blank TEN name becomes
    /// "Room" plus the index. Position must be set before sectors are applied, because ApplySector
    /// uses room.Position.Y as the height base.
    /// </summary>
    private static Room BuildRoom(Level level, TenRoom t, int index, List<string> warnings)
    {
        string name = string.IsNullOrWhiteSpace(t.Name) ? $"Room{index}" : t.Name;
        var room = new Room(level, t.XSize, t.ZSize, t.Ambient * 2.0f, name, 3072);
        // Room sectors are floor-relative; realise the room at its lowest TEN floor.
        int baseY = -t.BottomHeight;
        // If any sector is a full wall, the base comes from that wall's first floor plane instead.
        // For example, a Z of -512.4 rounds to -512, so baseY becomes 512.
        var solid = t.Sectors.FirstOrDefault(TenSectors.IsFullWall);
        if (solid != null)
            baseY = -(int)Math.Round(solid.FloorPlane[0].Z);
        // Integer division turns world units into sector units, so an X of 5120 gives a position
        // of 5.
        room.Position = new VectorInt3(t.X / 1024, baseY, t.Z / 1024);

        foreach (string tag in t.Tags)
            room.Properties.Tags.Add(tag);
        var p = room.Properties;
        // When both bit 1 and bit 4 are set, the room becomes Rain, because the Snow test only
        // runs when bit 1 is clear.
        if ((t.Flags & 1) != 0) p.Type = RoomType.Rain;
        else if ((t.Flags & 4) != 0) p.Type = RoomType.Snow;
        p.FlagHorizon = (t.Flags & 8) != 0;
        p.FlagOutside = (t.Flags & 32) != 0;
        p.FlagNoLensflare = (t.Flags & 128) != 0;
        p.FlagDamage = (t.Flags & 2048) != 0;
        p.FlagCold = (t.Flags & 4096) != 0;

        for (int x = 0; x < t.XSize; x++)
            for (int z = 0; z < t.ZSize; z++)
                ApplySector(room, t, x, z, warnings, index);
        return room;
    }

    private static void ApplySector(Room room, TenRoom t, int x, int z, List<string> warnings, int roomIndex)
    {
        // Sectors are stored x-major, so this index must agree with the trigger lookup in
        // BuildLevel.
        TenSector s = t.Sectors[x * t.ZSize + z];
        Sector ts = room.Sectors[x, z];
        int baseY = room.Position.Y;
        bool border = x == 0 || z == 0 || x == t.XSize - 1 || z == t.ZSize - 1;

        // Flags are applied before the wall test, so full-wall sectors keep them too.
        if (s.Death) ts.Flags |= SectorEnums.SectorFlags.DeathFire;
        if (s.Monkeyswing) ts.Flags |= SectorEnums.SectorFlags.Monkey;
        if (s.ClimbNorth) ts.Flags |= SectorEnums.SectorFlags.ClimbPositiveZ;
        if (s.ClimbSouth) ts.Flags |= SectorEnums.SectorFlags.ClimbNegativeZ;
        if (s.ClimbEast) ts.Flags |= SectorEnums.SectorFlags.ClimbPositiveX;
        if (s.ClimbWest) ts.Flags |= SectorEnums.SectorFlags.ClimbNegativeX;
        if (s.MarkBeetle) ts.Flags |= SectorEnums.SectorFlags.Beetle;
        if (s.MarkTriggerer) ts.Flags |= SectorEnums.SectorFlags.TriggerTriggerer;

        if (TenSectors.IsFullWall(s))
        {
            // Only full walls on the outer ring of the grid become BorderWall; inner full walls
            // become plain Wall.
            ts.Type = border ? SectorEnums.SectorType.BorderWall : SectorEnums.SectorType.Wall;
            return;
        }

        var floor = TenSectors.Decode(s.FloorSplitAngle, s.FloorPlane, baseY);
        var ceiling = TenSectors.Decode(s.CeilingSplitAngle, s.CeilingPlane, baseY);
        // When both surfaces are inexact, the message names the floor.
        if (!floor.Exact || !ceiling.Exact)
            warnings.Add($"Room {roomIndex} sector ({x},{z}): the {(floor.Exact ? "ceiling" : "floor")} shape is not reproducible with a TombLib surface");

        // A sector becomes a Wall when any half of either surface is a wall, but its corner
        // heights are still stored below.
        bool wall = floor.WallFirst || floor.WallSecond || ceiling.WallFirst || ceiling.WallSecond;
        ts.Type = wall ? SectorEnums.SectorType.Wall : SectorEnums.SectorType.Floor;
        ts.Floor.XnZn = (short)floor.XnZn; ts.Floor.XpZn = (short)floor.XpZn;
        ts.Floor.XnZp = (short)floor.XnZp; ts.Floor.XpZp = (short)floor.XpZp;
        ts.Ceiling.XnZn = (short)ceiling.XnZn; ts.Ceiling.XpZn = (short)ceiling.XpZn;
        ts.Ceiling.XnZp = (short)ceiling.XnZp; ts.Ceiling.XpZp = (short)ceiling.XpZp;

        // Where one surface has no wall half but the other does, it takes the other's split.
        ts.Floor.DiagonalSplit = wall && !floor.WallFirst && !floor.WallSecond ? ceiling.Split : floor.Split;
        ts.Ceiling.DiagonalSplit = wall && !ceiling.WallFirst && !ceiling.WallSecond ? floor.Split : ceiling.Split;
        ts.Floor.SplitDirectionIsXEqualsZ = floor.SplitDirectionIsXEqualsZ;
        ts.Ceiling.SplitDirectionIsXEqualsZ = ceiling.SplitDirectionIsXEqualsZ;
    }

    /// <summary>
    /// A pair is added once, from the lower-numbered room; a portal whose target is its own room is
    /// not skipped. After each add, the matching portal in the other room may get its opacity
    /// updated.
    /// </summary>
    internal static void AddPortals(Level level, TenLevel ten, Room[] rooms, List<string> warnings)
    {
        // Portals are mirrored: add each pair once, from the lower-numbered room.
        for (int i = 0; i < ten.Rooms.Count; i++)
        {
            foreach (TenPortal tp in ten.Rooms[i].Portals)
            {
                int j = tp.RoomNumber;
                if (j < 0 || j >= rooms.Length || j < i) continue;

                // Normals that are not exactly a unit axis yield null, and that portal is reported
                // and skipped.
                if (Normal(tp) is not { } dir)
                {
                    warnings.Add($"Room {i}: portal to room {j} has an unsupported normal");
                    continue;
                }

                // Bounding box of its vertices.
                int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
                // Only the x and z of the four vertices set the area; y is ignored here.
                for (int v = 0; v < 4; v++)
                {
                    int vx = tp.Vertices[v * 3], vz = tp.Vertices[v * 3 + 2];
                    minX = Math.Min(minX, vx); maxX = Math.Max(maxX, vx);
                    minZ = Math.Min(minZ, vz); maxZ = Math.Max(maxZ, vz);
                }
                // Wall areas are one sector thick. A Z-facing wall at minZ 3072 spanning x from
                // 2048 to 5120 covers row 3, columns 2 to 4. Floor and ceiling areas span both
                // axes the same way.
                RectangleInt2 area = dir switch
                {
                    PortalDirection.WallPositiveZ or PortalDirection.WallNegativeZ =>
                        new RectangleInt2(minX / 1024, minZ / 1024, maxX / 1024 - 1, minZ / 1024),
                    PortalDirection.WallPositiveX or PortalDirection.WallNegativeX =>
                        new RectangleInt2(minX / 1024, minZ / 1024, minX / 1024, maxZ / 1024 - 1),
                    _ => new RectangleInt2(minX / 1024, minZ / 1024, maxX / 1024 - 1, maxZ / 1024 - 1),
                };

                var portal = new PortalInstance(area, dir, rooms[j]);
                // The portal becomes TraversableFaces when room i has geometry lying on the
                // portal.
                if (HasPolygonsOn(ten.Rooms[i], tp))
                    portal.Opacity = PortalOpacity.TraversableFaces;

                // After the add, a portal in room j that points back to room i with the opposite
                // direction and no opacity is looked up. It only gets TraversableFaces when room
                // j's own TEN portal back to i has polygons on it. Any exception skips this portal
                // with a warning that includes its area.
                try
                {
                    rooms[i].AddObject(level, portal);
                    PortalDirection opposite = Opposite(dir);
                    var partner = rooms[j].Portals.FirstOrDefault(m =>
                        m.AdjoiningRoom == rooms[i] && m.Direction == opposite && m.Opacity == PortalOpacity.None);
                    var tenPartner = ten.Rooms[j].Portals.FirstOrDefault(m =>
                        m.RoomNumber == i && Normal(m) is { } on && on == opposite);
                    if (partner != null && tenPartner != null && HasPolygonsOn(ten.Rooms[j], tenPartner))
                        partner.Opacity = PortalOpacity.TraversableFaces;
                }
                catch (Exception ex)
                {
                    warnings.Add($"Room {i}: portal to room {j} [{dir}] ({area.X0},{area.Y0})-({area.X1},{area.Y1}) skipped: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// The default arm covers WallPositiveZ and maps it to WallNegativeZ.
    /// </summary>
    private static PortalDirection Opposite(PortalDirection d) => d switch
    {
        PortalDirection.Floor => PortalDirection.Ceiling,
        PortalDirection.Ceiling => PortalDirection.Floor,
        PortalDirection.WallNegativeX => PortalDirection.WallPositiveX,
        PortalDirection.WallPositiveX => PortalDirection.WallNegativeX,
        PortalDirection.WallNegativeZ => PortalDirection.WallPositiveZ,
        _ => PortalDirection.WallNegativeZ,
    };

    /// <summary>
    /// Y is tested first, then Z, then X, and the first component equal to ±1 decides. A positive
    /// component maps to the negative-side direction, so NormalZ = 1 gives WallNegativeZ.
    /// </summary>
    private static PortalDirection? Normal(TenPortal p) =>
        p.NormalY == 1 ? PortalDirection.Ceiling :
        p.NormalY == -1 ? PortalDirection.Floor :
        p.NormalZ == 1 ? PortalDirection.WallNegativeZ :
        p.NormalZ == -1 ? PortalDirection.WallPositiveZ :
        p.NormalX == 1 ? PortalDirection.WallNegativeX :
        p.NormalX == -1 ? PortalDirection.WallPositiveX : null;

    /// <summary>True when some polygon of the room lies entirely in the portal's plane and
    /// within its bounding box.</summary>
    private static bool HasPolygonsOn(TenRoom room, TenPortal portal)
    {
        // A vertex passes if its distance from the portal plane, measured from corner 0 along the
        // normalised normal, is within 3 units. It must also lie inside the corners' box widened
        // by 3 units on each side. A polygon with no indices passes All with nothing to check.
        var corners = Enumerable.Range(0, 4)
            .Select(v => new Vector3(portal.Vertices[v * 3], portal.Vertices[v * 3 + 1], portal.Vertices[v * 3 + 2]))
            .ToArray();
        Vector3 n = Vector3.Normalize(new Vector3(portal.NormalX, portal.NormalY, portal.NormalZ));
        Vector3 lo = new Vector3(corners.Min(v => v.X), corners.Min(v => v.Y), corners.Min(v => v.Z)) - Vector3.One * 3f;
        Vector3 hi = new Vector3(corners.Max(v => v.X), corners.Max(v => v.Y), corners.Max(v => v.Z)) + Vector3.One * 3f;

        return room.Buckets.SelectMany(b => b.Polygons).Any(poly =>
            poly.Indices.All(i =>
            {
                Vector3 p = room.Positions[i];
                return Math.Abs(Vector3.Dot(n, p - corners[0])) <= 3f
                       && p.X >= lo.X && p.X <= hi.X
                       && p.Y >= lo.Y && p.Y <= hi.Y
                       && p.Z >= lo.Z && p.Z <= hi.Z;
            }));
    }

    /// <summary>Builds the level, saves it as .prj2 and returns the warnings.</summary>
    public static List<string> Export(TenLevel ten, string prj2FilePath)
    {
        // Texturing stays on, and the warnings are returned only after the save; any exception
        // from saving reaches the caller.
        var warnings = new List<string>();
        var level = BuildLevel(ten, prj2FilePath, warnings);
        Prj2Writer.SaveToPrj2(prj2FilePath, level, null);
        return warnings;
    }
}
