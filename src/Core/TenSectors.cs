/*
 * Recovers a sector's four corner heights and its diagonal split from the two surface planes it is
 * stored as, one plane per triangle. Decode reads the split angle to decide whether there is a
 * split and along which diagonal. It treats a wall-marker plane as a missing triangle, and
 * otherwise compares the two planes along the shared diagonal to pick the split kind. Height
 * evaluates a plane at corner offsets of ±HalfSector and turns the result into a room-local
 * height, while IsFullWall separately detects a sector whose floor and ceiling coincide.
 */
using System;
using System.Numerics;
using TombLib.LevelData;

namespace PRJ2_Extractor.Core;

/// <summary>Decoding a sector's surface planes back into its own floor/ceiling heights
/// and diagonal split.</summary>
internal static class TenSectors
{
    /// <summary>
    /// Half of a 1024-unit sector, so the corners where the planes are evaluated sit ±512 from the
    /// sector centre.
    /// </summary>
    private const float HalfSector = 512f;

    // A wall is marked by a hugely negative plane constant.
    private static bool IsWallMarker(Vector3 plane) => plane.Z < -1e30f;

    private static int Height(Vector3 plane, float xl, float zl, int roomY)
    {
        // The plane stores the X slope in X, the Z slope in Y and the constant in Z. The result is
        // negated to an upward height, made room-local and rounded; for example, plane (0,0,-1024)
        // at roomY 0 gives 1024.
        return (int)Math.Round(-(plane.Z + plane.X * xl + plane.Y * zl) - roomY);
    }

    /// <summary>Whether a sector is flat and unsplit with its floor and ceiling at the same height.</summary>
    public static bool IsFullWall(TenSector s)
    {
        return Math.Abs(s.FloorPlane[0].X) < 1e-6f
            && Math.Abs(s.FloorPlane[0].Y) < 1e-6f
            && Math.Abs(s.CeilingPlane[0].X) < 1e-6f
            && Math.Abs(s.CeilingPlane[0].Y) < 1e-6f
            && s.FloorPlane[0] == s.FloorPlane[1]
            && s.CeilingPlane[0] == s.CeilingPlane[1]
            && s.FloorPlane[0].Z == s.CeilingPlane[0].Z
            && s.FloorSplitAngle == 0f
            && s.CeilingSplitAngle == 0f;
    }

    /// <summary>
    /// Corner heights are named by the sign of x and z, n for negative and p for positive. Exact is
    /// cleared when the two planes fit none of the split patterns, so the heights are only
    /// approximate.
    /// </summary>
    internal struct SurfaceInfo
    {
        public int XnZn, XpZn, XnZp, XpZp;
        public SectorEnums.DiagonalSplit Split;
        public bool SplitDirectionIsXEqualsZ;
        public bool WallFirst, WallSecond;
        public bool Exact;
    }

    /// <summary>Find the room local corner heights and diagonal split encoded by a sector's
    /// surface planes.</summary>
    public static SurfaceInfo Decode(float splitAngle, Vector3[] planes, int roomY)
    {
        var info = new SurfaceInfo { Exact = true };
        var hasWall0 = IsWallMarker(planes[0]);
        var hasWall1 = IsWallMarker(planes[1]);

        const float Epsilon = 0.1f;
        // An angle above 0.1 radians means the sector is split. An angle within 0.01 of π/4
        // selects the x = z diagonal, and any other split angle selects the opposite one.
        var hasSplit = splitAngle > Epsilon;
        var splitDirectionIsXEqualsZ = splitAngle > Epsilon && Math.Abs(splitAngle - MathF.PI / 4f) < 0.01f;

        if (!hasSplit)
        {
            // Without a split, both triangles lie in one plane, so plane 0 gives all four corners.
            var plane = planes[0];
            info.XnZn = Height(plane, -HalfSector, -HalfSector, roomY);
            info.XpZn = Height(plane, HalfSector, -HalfSector, roomY);
            info.XnZp = Height(plane, -HalfSector, HalfSector, roomY);
            info.XpZp = Height(plane, HalfSector, HalfSector, roomY);
            info.Split = SectorEnums.DiagonalSplit.None;
            info.SplitDirectionIsXEqualsZ = true;
            return info;
        }

        info.SplitDirectionIsXEqualsZ = splitDirectionIsXEqualsZ;
        if (hasWall0 || hasWall1)
        {
            // One triangle is a wall, so all four corners come from the other plane and the split
            // kind records which triangle is missing.
            var surface = hasWall0 ? planes[1] : planes[0];
            info.XnZn = Height(surface, -HalfSector, -HalfSector, roomY);
            info.XpZn = Height(surface, HalfSector, -HalfSector, roomY);
            info.XnZp = Height(surface, -HalfSector, HalfSector, roomY);
            info.XpZp = Height(surface, HalfSector, HalfSector, roomY);
            if (splitDirectionIsXEqualsZ)
            {
                info.Split = hasWall0
                    ? SectorEnums.DiagonalSplit.XnZp
                    : SectorEnums.DiagonalSplit.XpZn;
            }
            else
            {
                info.Split = hasWall0
                    ? SectorEnums.DiagonalSplit.XpZp
                    : SectorEnums.DiagonalSplit.XnZn;
            }

            info.WallFirst = hasWall0;
            info.WallSecond = hasWall1;
            return info;
        }

        // With both triangles real, three corners come from one plane and the remaining corner
        // from the other. Sum is how far the second plane sits above the first at a corner on the
        // shared diagonal.
        int xnZn, xpZp, xnZp, xpZn, sum;
        if (splitDirectionIsXEqualsZ)
        {
            xnZp = Height(planes[0], -HalfSector, HalfSector, roomY);
            xpZp = Height(planes[0], HalfSector, HalfSector, roomY);
            xnZn = Height(planes[0], -HalfSector, -HalfSector, roomY);
            xpZn = Height(planes[1], HalfSector, -HalfSector, roomY);
            sum = Height(planes[1], -HalfSector, -HalfSector, roomY) - xnZn;
        }
        else
        {
            xpZp = Height(planes[0], HalfSector, HalfSector, roomY);
            xnZn = Height(planes[1], -HalfSector, -HalfSector, roomY);
            xnZp = Height(planes[1], -HalfSector, HalfSector, roomY);
            xpZn = Height(planes[1], HalfSector, -HalfSector, roomY);
            sum = Height(planes[0], HalfSector, -HalfSector, roomY) - xpZn;
        }

        info.XnZn = xnZn;
        info.XpZn = xpZn;
        info.XnZp = xnZp;
        info.XpZp = xpZp;

        // The planes meet along the diagonal, so the sector is an ordinary unsplit quad.
        if (sum == 0)
        {
            info.Split = SectorEnums.DiagonalSplit.None;
            return info;
        }

        if (splitDirectionIsXEqualsZ)
        {
            // For example, plane 0 evaluating to 0 everywhere and plane 1 to 256 give xpZn 256 and
            // sum 256. That equals xpZn - xpZp, so this is an XnZp split with the corners kept as
            // read.
            if (sum == xpZn - xpZp)
            {
                info.Split = SectorEnums.DiagonalSplit.XnZp;
                return info;
            }
            else if (xnZp == xnZn)
            {
                // Here the diagonal corners belong to the second plane's triangle, so they are
                // raised by sum to its level.
                info.Split = SectorEnums.DiagonalSplit.XpZn;
                info.XnZn = xnZn + sum;
                info.XpZp = xpZp + sum;
                return info;
            }
        }
        else
        {
            // The same test for the other diagonal, whose corners are XpZn and XnZp.
            if (sum == xpZp - xnZp)
            {
                info.Split = SectorEnums.DiagonalSplit.XnZn;
                return info;
            }
            else if (xnZn == xpZn)
            {
                info.Split = SectorEnums.DiagonalSplit.XpZp;
                info.XpZn = xpZn + sum;
                info.XnZp = xnZp + sum;
                return info;
            }
        }

        // No pattern matched: the corners stay as read, and Exact tells the caller the result is
        // only approximate.
        info.Exact = false;
        info.Split = SectorEnums.DiagonalSplit.None;
        return info;
    }
}
