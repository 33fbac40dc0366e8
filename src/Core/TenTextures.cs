/*
 * Converts TEN texture atlases into level textures and copies each TEN polygon's texture
 * coordinates onto the matching sector face of the rebuilt room. RegisterAtlases writes PNG
 * atlases to disk and registers them. It returns arrays indexed like the TEN atlas tables, and
 * Apply takes those arrays as its roomTextures and animatedTextures, so it must run first. Apply
 * works room by room. It keys polygons and faces by their rounded corners, votes on a winding
 * balance, and textures exact matches first. It then builds the remaining faces from leftover
 * coplanar polygons. Assign resolves the atlas and writes the TextureArea, and one Stats object
 * accumulates counts across all rooms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using TombLib.LevelData;
using TombLib.LevelData.SectorEnums;
using TombLib.LevelData.SectorStructs;
using TombLib.Utils;

namespace PRJ2_Extractor.Core;

/// <summary>
/// Texture resolution: the room's sector faces are matched against the TEN's textured polygons by
/// their rounded corner keys, and each matched face takes its polygon's atlas and texture coordinates.
/// </summary>
internal static class TenTextures
{
    /// <summary>
    /// Counters summed over every room of one Apply call; Faces counts only faces of three or six
    /// vertices.
    /// </summary>
    internal sealed class Stats
    {
        public int Faces;
        public int FacesTextured;
        public int FacesFromParts;
        public int FacesWithoutPolygon;
        public int Polygons;
        public int PolygonsUnmatched;
        public int MissingAtlas;
    }

    /// <summary>
    /// Keys stay in the polygon's own index order, so Keys[j] and Polygon.Uv[j] describe the same
    /// corner.
    /// </summary>
    private sealed record Poly(TenBucket Bucket, TenPolygon Polygon, string[] Keys);

    /// <summary>Registers the atlases as level textures, writing their PNG bytes into the directory.</summary>
    public static LevelTexture[] RegisterAtlases(Level level, List<TenAtlas> atlases, string directory, string prefix, List<string> warnings)
    {
        // Slots for atlases that are not PNG stay null, so indices still line up with bucket
        // texture indices, and Assign counts such faces as MissingAtlas.
        LevelTexture[] textures = new LevelTexture[atlases.Count];
        Directory.CreateDirectory(directory);
        for (int i = 0; i < atlases.Count; i++)
        {
            byte[] colorMap = atlases[i].ColorMap;
            if (!IsPng(colorMap))
            {
                warnings.Add($"Texture atlas {prefix}{i} is not a PNG (DDS atlases are not supported yet); its faces stay untextured.");
                continue;
            }

            // With prefix "room" and i = 3, for example, this writes "room03.png".
            string file = Path.Combine(directory, $"{prefix}{i:D2}.png");
            File.WriteAllBytes(file, colorMap);
            textures[i] = Register(level, file, warnings);
        }

        return textures;
    }

    /// <summary>Whether an atlas's colour map holds a PNG, by its signature.</summary>
    public static bool IsPng(byte[] colorMap) =>
        colorMap.Length > 8 && colorMap[0] == 0x89 && colorMap[1] == (byte)'P' && colorMap[2] == (byte)'N' && colorMap[3] == (byte)'G';

    /// <summary>Registers an image file as a level texture, by its path relative to the project.</summary>
    public static LevelTexture Register(Level level, string file, List<string> warnings)
    {
        // The texture is stored by a path relative to the level directory.
        LevelTexture texture = new(level.Settings, level.Settings.MakeRelative(file, VariableType.LevelDirectory), false, true);
        level.Settings.Textures.Add(texture);
        // A load failure only adds a warning; the texture stays registered and is still returned.
        if (texture.LoadException is { } exception)
            warnings.Add($"Texture atlas '{file}' failed to load: {exception.Message}");
        return texture;
    }

    // ------------------------------------------------------------------------------------------
    // Matching the room's faces against the TEN's polygons
    // ------------------------------------------------------------------------------------------

    /// <summary>Rounds a position to integer coordinates and joins them into a key.</summary>
    private static string Key(float x, float y, float z) =>
        $"{(int) Math.Round(x)},{(int) Math.Round(y)},{(int) Math.Round(z)}";

    /// <summary>
    /// Reverses Key; every key comes from Key, so all three parts are integers.
    /// </summary>
    private static Vector3 ParseKey(string key)
    {
        string[] parts = key.Split(',');
        return new Vector3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }

    /// <summary>The facing a face's own corner order gives against a polygon's normal: cross(b - a, c - a) . normal.</summary>
    private static float Facing(string[] corner, Vector3 polygonNormal)
    {
        // Only the first three corners count, so for a six-vertex quad the sign comes from its
        // first triangle; a positive result means the corner winding agrees with the polygon
        // normal.
        Vector3 a = ParseKey(corner[0]);
        Vector3 b = ParseKey(corner[1]);
        Vector3 c = ParseKey(corner[2]);
        return Vector3.Dot(Vector3.Cross(b - a, c - a), polygonNormal);
    }

    /// <summary>
    /// Textures every room's faces from the TEN's polygons. The facing balance is decided per room.
    /// </summary>
    public static Stats Apply(
        TenLevel ten, Room[] rooms, LevelTexture?[] roomTextures,
        LevelTexture?[] animatedTextures, List<string> warnings)
    {
        Stats stats = new();
        // rooms is indexed in parallel with ten.Rooms and needs at least as many entries.
        for (int r = 0; r < ten.Rooms.Count; r++)
        {
            TenRoom room = ten.Rooms[r];
            Room destination = rooms[r];

            TenWalls.Infer(room, destination);

            // The face list below is read from the geometry built here, after TenWalls.Infer has
            // run on the room.
            destination.BuildGeometry();

            RoomGeometry geometry = destination.RoomGeometry;

            // ------------------------------------------------------------------------------------
            // Every polygon, keyed by its sorted distinct corner keys.
            // ------------------------------------------------------------------------------------
            Dictionary<string, List<Poly>> byKeys = [];
            foreach (TenBucket bucket in room.Buckets)
                foreach (TenPolygon polygon in bucket.Polygons)
                {
                    // Each polygon index is mapped through the room's positions to a rounded key.
                    string[] keys = polygon.Indices.Select(i => Key(room.Positions[i].X, room.Positions[i].Y, room.Positions[i].Z)).ToArray();
                    // Sorting and Distinct ignore winding and repeated corners, so "0,0,0",
                    // "1024,0,0" and "0,0,1024" give the same key in any order, and both sides of
                    // a double-sided surface share one list.
                    string faceKey = string.Join("|", keys.OrderBy(k => k, StringComparer.Ordinal).Distinct());
                    if (!byKeys.TryGetValue(faceKey, out List<Poly>? at))
                        byKeys[faceKey] = at = [];
                    at.Add(new Poly(bucket, polygon, keys));
                    stats.Polygons++;
                }

            // Keys whose polygons were claimed by a face match.
            HashSet<string> used = [];

            // ------------------------------------------------------------------------------------
            // The room's faces, keyed the same way.
            // ------------------------------------------------------------------------------------
            List<(SectorFaceIdentity Id, VertexRange Range, string[] Corner)> faces = [];
            List<(SectorFaceIdentity Id, VertexRange Range, string[] Corner, string Key)> keyed = [];
            Dictionary<string, int> facesPerKey = [];
            foreach (KeyValuePair<SectorFaceIdentity, VertexRange> lookup in geometry.VertexRangeLookup)
            {
                VertexRange range = lookup.Value;
                // Other vertex counts are skipped entirely and are not counted in Faces.
                if (range.Count is not 3 && range.Count is not 6) continue;

                string[] corner = new string[range.Count];
                for (int i = 0; i < range.Count; i++)
                {
                    Vector3 position = geometry.VertexPositions[range.Start + i];
                    // The Y coordinate is offset by the room's Y and negated, so face keys are
                    // built in the same space as the TEN positions they are compared with.
                    corner[i] = Key(position.X, -(position.Y + destination.Position.Y), position.Z);
                }
                // A six-vertex quad shares two vertices between its triangles, so its key has four
                // distinct corners.
                string key = string.Join("|", corner.OrderBy(k => k, StringComparer.Ordinal).Distinct());
                keyed.Add((lookup.Key, range, corner, key));
                // More than one face per key makes the match ambiguous, which keeps those faces
                // out of the vote and off double-siding.
                facesPerKey[key] = facesPerKey.GetValueOrDefault(key) + 1;
            }

            // The balance is the majority vote of the faces that match exactly one polygon.
            int aligned = 0;
            int opposed = 0;
            foreach ((_, _, string[] corner, string key) in keyed)
            {
                // Only one-to-one pairs vote, because their facing is unambiguous.
                if (facesPerKey[key] != 1 || !byKeys.TryGetValue(key, out List<Poly>? matching)
                    || matching.Count != 1) continue;

                float facing = Facing(corner, matching[0].Polygon.Normal);
                if (facing > 0)
                    aligned++;
                else
                    opposed++;
            }
            // Ties, including a room with no voters, count as positive.
            bool positive = aligned >= opposed;

            foreach ((SectorFaceIdentity id, VertexRange range, string[] corner, string key) in keyed)
            {
                stats.Faces++;
                // Faces with no polygon of identical corners are deferred to the parts pass below.
                if (!byKeys.TryGetValue(key, out List<Poly>? matching))
                {
                    faces.Add((id, range, corner));
                    continue;
                }

                // The key is marked used before Assign, so its polygons never become parts even
                // when Assign fails for a missing atlas.
                used.Add(key);

                // Polygons whose winding agrees with the room's balance are preferred; if none
                // does, the first polygon in the list is used.
                List<Poly> sameFacing = matching.Where(f => Facing(corner, f.Polygon.Normal) > 0 == positive).ToList();
                Poly first = (sameFacing.Count > 0 ? sameFacing : matching)[0];

                // A single face over several polygons with the same corners is drawn double-sided.
                bool doubleSided = facesPerKey[key] == 1 && matching.Count > 1;
                // Corners absent from the chosen polygon yield null, and Assign's Uv then uses
                // zero for them.
                if (Assign(ten, destination, roomTextures, animatedTextures, id, range, corner, first.Bucket, doubleSided,
                        c =>
                        {
                            int j = Array.IndexOf(first.Keys, c);
                            return j >= 0 ? first.Polygon.Uv[j] : null;
                        }, stats))
                    stats.FacesTextured++;
            }

            // All polygons under keys no face claimed; this list is consumed as parts are
            // assigned.
            List<Poly> leftover = byKeys.Where(kv => !used.Contains(kv.Key)).SelectMany(kv => kv.Value).ToList();

            // ------------------------------------------------------------------------------------
            // Faces without a direct match: the leftover polygons lying on the face's plane and
            // inside its extent (widened by 2) are the face's parts, and their texture coordinates
            // are looked up per corner.
            // ------------------------------------------------------------------------------------
            foreach ((SectorFaceIdentity id, VertexRange range, string[] corner) in faces)
            {
                // Duplicate corners are dropped, so a face with fewer than three distinct
                // positions cannot define a plane.
                Vector3[] corners = corner.Distinct().Select(ParseKey).ToArray();
                if (corners.Length < 3)
                {
                    stats.FacesWithoutPolygon++;
                    continue;
                }

                // A near-zero cross product means the first three distinct corners are collinear.
                Vector3 ownNormal = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]);
                if (ownNormal.LengthSquared() < 0.001f)
                {
                    stats.FacesWithoutPolygon++;
                    continue;
                }
                ownNormal = Vector3.Normalize(ownNormal);

                // The box is widened by two units per axis to absorb the rounding in the keys.
                Vector3 min = new Vector3(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)) - Vector3.One * 2f;
                Vector3 max = new Vector3(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)) + Vector3.One * 2f;

                bool onPlane(string key)
                {
                    Vector3 point = ParseKey(key);
                    // A point counts as on the face when it lies within two units of the plane and
                    // inside the widened box.
                    return Math.Abs(Vector3.Dot(ownNormal, point - corners[0])) < 2f
                        && point.X >= min.X && point.X <= max.X
                        && point.Y >= min.Y && point.Y <= max.Y
                        && point.Z >= min.Z && point.Z <= max.Z;
                }

                // A polygon qualifies only if every one of its corners passes onPlane.
                List<Poly> candidates = leftover.Where(u => u.Keys.All(onPlane)).ToList();
                // Candidates with identical sorted corners collapse to the first one, so two
                // windings of one surface do not both become parts.
                List<Poly> parts = candidates
                    .GroupBy(u => string.Join("|", u.Keys.OrderBy(k => k, StringComparer.Ordinal)))
                    .Select(g => g.First())
                    .ToList();

                // Returns the texcoord from the first part that contains the corner; parts later
                // in the list never override it.
                Vector2? uvOf(string c)
                {
                    foreach (Poly part in parts)
                    {
                        int j = Array.IndexOf(part.Keys, c);
                        if (j >= 0)
                            return part.Polygon.Uv[j];
                    }
                    return null;
                }

                // Every distinct corner must be covered by some part; otherwise the face stays
                // untextured.
                if (parts.Count == 0 || corner.Distinct().Any(c => uvOf(c) is null))
                {
                    stats.FacesWithoutPolygon++;
                    continue;
                }
                // The first part's bucket decides the atlas and blend mode for the whole face, and
                // the face is never double-sided here.
                if (Assign(ten, destination, roomTextures, animatedTextures, id, range, corner, parts[0].Bucket, false, uvOf, stats))
                {
                    stats.FacesTextured++;
                    stats.FacesFromParts++;
                    // Every candidate is removed, duplicates included, so later faces cannot reuse
                    // these polygons.
                    foreach (Poly part in candidates)
                        leftover.Remove(part);
                }
            }

            // Whatever no face consumed in this room is counted as unmatched.
            stats.PolygonsUnmatched += leftover.Count;
        }
        return stats;
    }

    /// <summary>Gives a face the polygon's texture and the texture coordinates at its corners.</summary>
    /// <param name="uvOf">The polygon's own texcoord at a face corner, or null - not every corner is one of the polygon's.</param>
    private static bool Assign(
        TenLevel ten, Room destination, LevelTexture?[] roomTextures, LevelTexture?[] animatedTextures,
        SectorFaceIdentity id, VertexRange range, string[] corner, TenBucket bucket, bool doubleSided,
        Func<string, Vector2?> uvOf, Stats stats)
    {
        // Atlases are referenced by index, per set - a bucket's Animated flag picks the table its
        // index is looked up in.
        TenAtlas? atlas = bucket.Animated
            ? (bucket.Texture < ten.AnimatedAtlases.Count ? ten.AnimatedAtlases[bucket.Texture] : null)
            : (bucket.Texture < ten.RoomAtlases.Count ? ten.RoomAtlases[bucket.Texture] : null);

        // Scales a fractional texcoord to atlas pixels, so (0.5, 0.25) on a 1024x512 atlas becomes
        // (512, 128); a corner without a texcoord maps to (0, 0).
        Vector2 Uv(string cornerKey)
        {
            Vector2 fraction = uvOf(cornerKey) ?? Vector2.Zero;
            return new Vector2(fraction.X * atlas!.Width, fraction.Y * atlas.Height);
        }

        // The texture arrays come from RegisterAtlases and are indexed the same way as the atlas
        // tables, with a null entry for each non-PNG atlas.
        LevelTexture? texture = bucket.Animated
            ? (bucket.Texture < animatedTextures.Length ? animatedTextures[bucket.Texture] : null)
            : (bucket.Texture < roomTextures.Length ? roomTextures[bucket.Texture] : null);
        // Uv is only called after this check, so the null-forgiving atlas access is reached only
        // with an atlas present.
        if (atlas is null || texture is null)
        {
            stats.MissingAtlas++;
            return false;
        }

        // Ceiling faces reverse the corner order relative to floors and walls.
        bool ceiling = id.Face is SectorFace.Ceiling or SectorFace.Ceiling_Triangle2;
        TextureArea area = new()
        {
            Texture = texture,
            BlendMode = (BlendMode) bucket.BlendMode,
            DoubleSided = doubleSided
        };
        // Six vertices make a quad; three make a single triangle, whose fourth coordinate repeats the third.
        if (range.Count == 6)
        {
            // For the second triangle's vertices, floors and walls take corners 3, 2, 0, 1 and
            // ceilings take 5, 0, 2, 1.
            int end = ceiling ? 5 : 3;
            int corner1 = ceiling ? 0 : 2;
            int corner2 = ceiling ? 2 : 0;
            area.TexCoord0 = Uv(corner[end]);
            area.TexCoord1 = Uv(corner[corner1]);
            area.TexCoord2 = Uv(corner[corner2]);
            area.TexCoord3 = Uv(corner[1]);
        }
        else
        {
            // A floor or wall triangle maps corners 0, 1, 2; a ceiling triangle maps 2, 1, 0.
            int corner1 = ceiling ? 2 : 0;
            int corner2 = ceiling ? 0 : 2;
            area.TexCoord0 = Uv(corner[corner1]);
            area.TexCoord1 = Uv(corner[1]);
            area.TexCoord2 = Uv(corner[corner2]);
            area.TexCoord3 = area.TexCoord2;
        }

        // The face identity's position indexes the destination room's sector grid directly.
        destination.Sectors[id.Position.X, id.Position.Y].SetFaceTexture(id.Face, area);
        return true;
    }
}
