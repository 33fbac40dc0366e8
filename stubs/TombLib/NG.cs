// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
// TombLib's NG catalog file is not shipped, so no catalog can be loaded here.
using TombLib.LevelData;

namespace TombLib.NG;

public sealed class NgCatalog
{
    public static NgCatalog? Instance { get; set; }

    public static void LoadCatalog(string path)
        => throw new NotSupportedException("The NG catalog is not available in this build.");
}

public static class NgParameterInfo
{
    /// <summary>Splitting an NG timer needs the catalog, which this build does not have.</summary>
    public static void DecodeNGRealTimer(TriggerTargetType targetType, TriggerType triggerType, ushort target,
        ushort realTimer, ushort timerLimit, out ushort? timer, out ushort? extra)
        => throw new NotSupportedException("The NG catalog is not available in this build.");
}
