// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.

namespace TombLib.Wad;

public record struct WadMoveableId(ushort TypeId);

public record struct WadStaticId(uint TypeId);
