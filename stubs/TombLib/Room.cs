// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
using System.Numerics;
using TombLib.LevelData.SectorEnums;
using TombLib.LevelData.SectorStructs;

namespace TombLib.LevelData;

public enum RoomType { Normal, Water, Rain, Snow }

public sealed class RoomProperties
{
    public List<string> Tags { get; } = new();
    public RoomType Type { get; set; }
    public bool FlagHorizon { get; set; }
    public bool FlagOutside { get; set; }
    public bool FlagNoLensflare { get; set; }
    public bool FlagDamage { get; set; }
    public bool FlagCold { get; set; }
}

public record struct SectorFaceIdentity(VectorInt2 Position, SectorFace Face);

public record struct VertexRange(int Start, int Count);

/// <summary>The room's floor and ceiling faces, in room-local units (1024 per sector, Y the corner height).</summary>
public sealed class RoomGeometry
{
    public List<Vector3> VertexPositions { get; } = new();
    public Dictionary<SectorFaceIdentity, VertexRange> VertexRangeLookup { get; } = new();
}

public sealed class Room
{
    private Room? _alternateRoom;

    public Level Level { get; }
    public string Name { get; set; }
    public Vector3 AmbientLight { get; set; }
    /// <summary>Indexed [x, z].</summary>
    public Sector[,] Sectors { get; }
    /// <summary>X and Z in sectors, Y in units.</summary>
    public VectorInt3 Position { get; set; }
    public RoomProperties Properties { get; } = new();
    public short AlternateGroup { get; set; } = -1;
    public Room? AlternateBaseRoom { get; private set; }
    public List<PortalInstance> Portals { get; } = new();
    public List<TriggerInstance> Triggers { get; } = new();
    public List<ObjectInstance> Objects { get; } = new();
    public RoomGeometry RoomGeometry { get; private set; } = new();

    public int NumXSectors => Sectors.GetLength(0);
    public int NumZSectors => Sectors.GetLength(1);

    /// <summary>Setting it makes the other room this room's alternate (flipped) version.</summary>
    public Room? AlternateRoom
    {
        get => _alternateRoom;
        set
        {
            _alternateRoom = value;
            if (value != null)
                value.AlternateBaseRoom = this;
        }
    }

    public bool Alternated => _alternateRoom != null || AlternateBaseRoom != null;
    public bool IsAlternate => AlternateBaseRoom != null;

    public Room(Level level, int numXSectors, int numZSectors, Vector3 ambientLight, string name = "Unnamed", short ceiling = 12)
    {
        Level = level;
        Name = name;
        AmbientLight = ambientLight;
        Sectors = new Sector[numXSectors, numZSectors];
        for (int x = 0; x < numXSectors; x++)
            for (int z = 0; z < numZSectors; z++)
                Sectors[x, z] = new Sector { Ceiling = { XnZn = ceiling, XpZn = ceiling, XnZp = ceiling, XpZp = ceiling } };
    }

    /// <summary>
    /// Keeps the object in this room. A portal also gets its mirror in the adjoining room, facing the other way over the
    /// same world sectors (a wall portal's mirror lies on the adjoining room's border next to it).
    /// </summary>
    public void AddObject(Level level, ObjectInstance instance)
    {
        if (instance is PortalInstance portal)
        {
            Room other = portal.AdjoiningRoom;
            RectangleInt2 a = portal.Area;
            int dx = Position.X - other.Position.X, dz = Position.Z - other.Position.Z;
            var mirrorArea = new RectangleInt2(a.X0 + dx, a.Y0 + dz, a.X1 + dx, a.Y1 + dz);
            mirrorArea = portal.Direction switch
            {
                PortalDirection.WallPositiveX => mirrorArea with { X0 = 0, X1 = 0 },
                PortalDirection.WallNegativeX => mirrorArea with { X0 = other.NumXSectors - 1, X1 = other.NumXSectors - 1 },
                PortalDirection.WallPositiveZ => mirrorArea with { Y0 = 0, Y1 = 0 },
                PortalDirection.WallNegativeZ => mirrorArea with { Y0 = other.NumZSectors - 1, Y1 = other.NumZSectors - 1 },
                _ => mirrorArea
            };
            var mirror = new PortalInstance(mirrorArea, Opposite(portal.Direction), this);
            CheckArea(this, a);
            CheckArea(other, mirrorArea);
            Portals.Add(portal);
            other.Portals.Add(mirror);
            mirror.Room = other;
        }
        else if (instance is TriggerInstance trigger)
            Triggers.Add(trigger);
        else
            Objects.Add(instance);
        instance.Room = this;
    }

    private static void CheckArea(Room room, RectangleInt2 area)
    {
        if (area.X0 < 0 || area.Y0 < 0 || area.X1 >= room.NumXSectors || area.Y1 >= room.NumZSectors || area.X0 > area.X1 || area.Y0 > area.Y1)
            throw new ArgumentException($"The portal area lies outside room '{room.Name}'.");
    }

    private static PortalDirection Opposite(PortalDirection direction) => direction switch
    {
        PortalDirection.Floor => PortalDirection.Ceiling,
        PortalDirection.Ceiling => PortalDirection.Floor,
        PortalDirection.WallPositiveX => PortalDirection.WallNegativeX,
        PortalDirection.WallNegativeX => PortalDirection.WallPositiveX,
        PortalDirection.WallPositiveZ => PortalDirection.WallNegativeZ,
        _ => PortalDirection.WallPositiveZ
    };

    /// <summary>
    /// Builds one floor and one ceiling face for every sector that is not a wall: a quad of two triangles, or two
    /// separate triangles where the surface has a diagonal split. Walls are not built.
    /// </summary>
    public void BuildGeometry()
    {
        var geometry = new RoomGeometry();
        for (int x = 0; x < NumXSectors; x++)
            for (int z = 0; z < NumZSectors; z++)
            {
                Sector sector = Sectors[x, z];
                if (sector.Type != SectorType.Floor)
                    continue;
                AddSurface(geometry, x, z, sector.Floor, SectorFace.Floor, SectorFace.Floor_Triangle2, false);
                AddSurface(geometry, x, z, sector.Ceiling, SectorFace.Ceiling, SectorFace.Ceiling_Triangle2, true);
            }
        RoomGeometry = geometry;
    }

    private static void AddSurface(RoomGeometry geometry, int x, int z, SectorSurface s, SectorFace first, SectorFace second, bool ceiling)
    {
        Vector3 Corner(int cx, int cz, short height) => new((x + cx) * 1024, height, (z + cz) * 1024);
        Vector3 xnZn = Corner(0, 0, s.XnZn), xpZn = Corner(1, 0, s.XpZn), xnZp = Corner(0, 1, s.XnZp), xpZp = Corner(1, 1, s.XpZp);
        var position = new VectorInt2(x, z);

        if (s.DiagonalSplit == DiagonalSplit.None)
        {
            // Two triangles split between XpZn and XnZp; floors wind counter-clockwise seen from above (X right, Z
            // up), ceilings clockwise.
            Add(geometry, new SectorFaceIdentity(position, first), ceiling
                ? new[] { xnZp, xpZn, xnZn, xpZn, xnZp, xpZp }
                : new[] { xnZn, xpZn, xnZp, xpZp, xnZp, xpZn });
            return;
        }

        // The first face is the triangle of the corner that the split cuts off, the second the rest.
        (Vector3 cut, Vector3 opposite, Vector3 a, Vector3 b) = s.DiagonalSplit switch
        {
            DiagonalSplit.XnZp => (xnZp, xpZn, xnZn, xpZp),
            DiagonalSplit.XpZp => (xpZp, xnZn, xpZn, xnZp),
            DiagonalSplit.XpZn => (xpZn, xnZp, xnZn, xpZp),
            _ => (xnZn, xpZp, xpZn, xnZp)
        };
        Add(geometry, new SectorFaceIdentity(position, first), Wind(cut, a, b, ceiling));
        Add(geometry, new SectorFaceIdentity(position, second), Wind(opposite, a, b, ceiling));
    }

    private static Vector3[] Wind(Vector3 p0, Vector3 p1, Vector3 p2, bool ceiling)
    {
        float cross = (p1.X - p0.X) * (p2.Z - p0.Z) - (p1.Z - p0.Z) * (p2.X - p0.X);
        return cross > 0 == ceiling ? new[] { p0, p2, p1 } : new[] { p0, p1, p2 };
    }

    private static void Add(RoomGeometry geometry, SectorFaceIdentity id, Vector3[] vertices)
    {
        geometry.VertexRangeLookup[id] = new VertexRange(geometry.VertexPositions.Count, vertices.Length);
        geometry.VertexPositions.AddRange(vertices);
    }
}
