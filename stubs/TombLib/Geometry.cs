// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.

namespace TombLib;

public record struct VectorInt2(int X, int Y);

public record struct VectorInt3(int X, int Y, int Z);

/// <summary>An inclusive rectangle of sectors, from (X0, Y0) to (X1, Y1).</summary>
public record struct RectangleInt2(int X0, int Y0, int X1, int Y1);
