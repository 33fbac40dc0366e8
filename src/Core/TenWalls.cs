/*
 * Infers floor and ceiling corner heights for a room's wall sectors from TenRoom polygons. A first
 * pass records, for each vertical polygon spanning exactly one 1024-unit sector edge, the heights
 * seen at each end of that edge. A second pass has every wall or border-wall sector vote those
 * heights onto its corners wherever it borders a floor sector. The most-voted heights are written
 * into room.Sectors, and unvoted corners of touched sectors are filled from the others.
 */
using System.Numerics;
using TombLib.LevelData;
using TombLib.LevelData.SectorStructs;

namespace PRJ2_Extractor.Core;

public static class TenWalls
{
    enum Corner { XnZn, XpZn, XnZp, XpZp }

    public static int Infer(TenRoom t, Room room)
    {
        int roomY = room.Position.Y;

        // Key: plane axis, fixed coordinate, low end of the edge range, and end index (0 low, 1
        // high); value: all heights seen there.
        var edges = new Dictionary<(char Axis, int A, int B, int End), HashSet<int>>();
        // Negated engine Y relative to the room: engine Y -1536 with room Y 512 gives 1024.
        int Height(float engineY) => (int)Math.Round(-engineY - roomY);

        foreach (var bucket in t.Buckets)
        foreach (var poly in bucket.Polygons)
        {
            var pts = poly.Indices.Select(i => t.Positions[i]).ToArray();
            var xs = pts.Select(p => (int)Math.Round(p.X)).Distinct().ToList();
            var zs = pts.Select(p => (int)Math.Round(p.Z)).Distinct().ToList();
            char axis; int fixedCoord; List<int> range; bool xIsRange;
            // Axis names the constant coordinate; a polygon with one Z and two X values lies in a
            // Z plane with X as its range, and any other shape is skipped.
            if (zs.Count == 1 && xs.Count == 2) { axis = 'z'; fixedCoord = zs[0]; range = xs; xIsRange = true; }
            else if (xs.Count == 1 && zs.Count == 2) { axis = 'x'; fixedCoord = xs[0]; range = zs; xIsRange = false; }
            else continue;

            int rMin = range.Min(), rMax = range.Max();
            // Only edges exactly one sector wide are kept, so rMin is the sector boundary where
            // the edge starts.
            if (rMax - rMin != 1024) continue;

            foreach (var v in pts)
            {
                int end = (int)Math.Round(xIsRange ? v.X : v.Z);
                // E.g. X 1024..2048 in plane Z 3072 files vertices under ('z', 3072, 1024, 0) or
                // ('z', 3072, 1024, 1).
                int endIdx = end == rMin ? 0 : 1;          // 0 = low corner, 1 = high corner
                var key = (axis, fixedCoord, rMin, endIdx);
                if (!edges.TryGetValue(key, out var set)) edges[key] = set = new HashSet<int>();
                set.Add(Height(v.Y));
            }
        }

        var floorVotes = new Dictionary<(int X, int Z, Corner C), Dictionary<int, int>>();
        var ceilingVotes = new Dictionary<(int X, int Z, Corner C), Dictionary<int, int>>();

        for (int x = 0; x < t.XSize; x++)
        for (int z = 0; z < t.ZSize; z++)
        {
            var sector = room.Sectors[x, z];
            if (sector.Type != SectorEnums.SectorType.Wall &&
                sector.Type != SectorEnums.SectorType.BorderWall) continue;

            (int X, int Z, char Axis, int Fixed, int Range, Corner LowEnd, Corner HighEnd, (Corner, Corner) NeighbourCorners)[] neighbours =
            {
                (x, z - 1, 'z', z * 1024,       x * 1024,  Corner.XnZn, Corner.XpZn, (Corner.XnZp, Corner.XpZp)),  // -Z edge
                (x, z + 1, 'z', (z + 1) * 1024, x * 1024,  Corner.XnZp, Corner.XpZp, (Corner.XnZn, Corner.XpZn)),  // +Z
                (x - 1, z, 'x', x * 1024,       z * 1024,  Corner.XnZn, Corner.XnZp, (Corner.XpZn, Corner.XpZp)),  // -X
                (x + 1, z, 'x', (x + 1) * 1024, z * 1024,  Corner.XpZn, Corner.XpZp, (Corner.XnZn, Corner.XnZp)),  // +X
            };

            // Each entry pairs the neighbour with the shared edge key, the wall corners at the
            // edge's low and high ends, and the neighbour corners at those same ends.
            foreach (var n in neighbours)
            {
                if (n.X < 0 || n.Z < 0 || n.X >= t.XSize || n.Z >= t.ZSize) continue; // out of room geometry
                var nsec = room.Sectors[n.X, n.Z];
                if (nsec.Type != SectorEnums.SectorType.Floor) continue;

                for (int end = 0; end < 2; end++)
                {
                    var key = (n.Axis, n.Fixed, n.Range, end);
                    if (!edges.TryGetValue(key, out var heights)) continue;

                    var neighbourCorner = end == 0 ? n.NeighbourCorners.Item1 : n.NeighbourCorners.Item2;
                    var wallCorner = end == 0 ? n.LowEnd : n.HighEnd;

                    int curFloor = Get(nsec.Floor, neighbourCorner);
                    int curCeiling = Get(nsec.Ceiling, neighbourCorner);
                    // Drops heights within 1 unit of the neighbour's floor or ceiling at that
                    // corner: heights {0, 512, 2048} with floor 0 and ceiling 2048 leave 512.
                    var usable = heights.Where(h => Math.Abs(h - curFloor) > 1 && Math.Abs(h - curCeiling) > 1).OrderBy(h => h).ToList();

                    int endFloor, endCeiling;
                    // Lowest and highest usable heights become floor and ceiling; a single one
                    // sets only the floor; with none the neighbour's heights are copied.
                    if (usable.Count >= 2) { endFloor = usable.First(); endCeiling = usable.Last(); }
                    else if (usable.Count == 1) { endFloor = usable[0]; endCeiling = curCeiling; }
                    else { endFloor = curFloor; endCeiling = curCeiling; }

                    Vote(floorVotes, x, z, wallCorner, endFloor);
                    Vote(ceilingVotes, x, z, wallCorner, endCeiling);
                }
            }
        }

        var touched = new HashSet<(int X, int Z)>();
        foreach (var kv in floorVotes)
        {
            ref var dest = ref room.Sectors[kv.Key.X, kv.Key.Z];
            Put(ref dest.Floor, kv.Key.C, Mode(kv.Value));
            touched.Add((kv.Key.X, kv.Key.Z));
        }
        foreach (var kv in ceilingVotes)
        {
            ref var dest = ref room.Sectors[kv.Key.X, kv.Key.Z];
            Put(ref dest.Ceiling, kv.Key.C, Mode(kv.Value));
        }

        foreach (var (x, z) in touched)
        {
            var s = room.Sectors[x, z];
            foreach (Corner c in Enum.GetValues<Corner>())
            {
                // An unvoted corner takes the height that most of this sector's voted corners
                // resolved to.
                if (!floorVotes.ContainsKey((x, z, c)))
                {
                    Put(ref s.Floor, c, Mode(Enum.GetValues<Corner>().Where(o => floorVotes.ContainsKey((x, z, o))).GroupBy(o => Mode(floorVotes[(x, z, o)]))
                        .ToDictionary(g => g.Key, g => g.Count())));
                }
                if (!ceilingVotes.ContainsKey((x, z, c)))
                {
                    Put(ref s.Ceiling, c, Mode(Enum.GetValues<Corner>().Where(o => ceilingVotes.ContainsKey((x, z, o))).GroupBy(o => Mode(ceilingVotes[(x, z, o)]))
                        .ToDictionary(g => g.Key, g => g.Count())));
                }
            }
        }

        // Counts distinct wall sectors that received a floor vote.
        return touched.Count;
    }

    /// <summary>
    /// Highest count wins, and ties go to the lower height: {256: 2, 512: 2, 0: 1} yields 256.
    /// </summary>
    static int Mode(Dictionary<int, int> votes) => votes.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;

    static int Get(SectorSurface surface, Corner c) => c switch
    {
        Corner.XnZn => surface.XnZn,
        Corner.XpZn => surface.XpZn,
        Corner.XnZp => surface.XnZp,
        _ => surface.XpZp
    };

    static void Put(ref SectorSurface surface, Corner c, int height)
    {
        switch (c)
        {
            case Corner.XnZn: surface.XnZn = (short)height; break;
            case Corner.XpZn: surface.XpZn = (short)height; break;
            case Corner.XnZp: surface.XnZp = (short)height; break;
            default: surface.XpZp = (short)height; break;
        }
    }

    static void Vote(Dictionary<(int, int, Corner), Dictionary<int, int>> votes, int x, int z, Corner corner, int height)
    {
        var key = (x, z, corner);
        if (!votes.TryGetValue(key, out var perHeight)) votes[key] = perHeight = [];
        perHeight[height] = perHeight.GetValueOrDefault(height) + 1;
    }
}
