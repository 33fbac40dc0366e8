/*
 * Turns the triggers stored per floor sector of a loaded level into TombLib trigger instances on
 * the matching rooms. Export adapts a TrLevel into two callbacks, room size and per-sector trigger
 * lookup, and ExportCore walks each room twice. First it decodes every sector's trigger into Spec
 * records through Decode and joins their signatures into one string per sector. Then it grows
 * rectangles of sectors with equal strings and adds one TriggerInstance per spec for each
 * rectangle. Decode resolves object targets through the ObjectRegistry and sends NG
 * flipeffect/action timers to DecodeRealTimer, which uses the NG catalog only when EnsureNgCatalog
 * managed to load it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRJ2_Extractor.Models;
using TombLib;
using TombLib.LevelData;
using TombLib.NG;

namespace PRJ2_Extractor.Core;

// Converts the level's floor-data triggers into TombLib triggers (Room.Triggers). Object targets are
// resolved to the moveables, cameras, sinks and flyby cameras the level builder placed, so triggers
// pointing at missing objects are skipped with a warning. Sectors carrying the same decoded trigger
// stack are merged into rectangular trigger areas.
internal static class TriggerExporter
{
    /// <summary>
    /// Static for the whole process: after one failed search, later calls return false at once
    /// instead of probing the disk again, unless NgCatalog.Instance has been set some other way.
    /// </summary>
    private static bool _catalogTried;

    // loads the NG catalog once (needed to split NG timers); looks next to the app and next to TombLib.dll
    private static bool EnsureNgCatalog()
    {
        // A catalog that is already loaded, by this class or by other code, is used as is and
        // leaves the flag untouched.
        if (NgCatalog.Instance != null)
            return true;
        if (_catalogTried)
            return false;
        _catalogTried = true;
        // Directories are tried in order, and the first one holding a catalog that loads wins.
        foreach (string dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(NgCatalog).Assembly.Location) ?? "" })
        {
            string path = Path.Combine(dir, "Catalogs", "NgCatalog.xml");
            if (!File.Exists(path))
                continue;
            try
            {
                NgCatalog.LoadCatalog(path);
                return true;
            }
            catch (Exception)
            {
                // A failed load clears Instance so the check at the top does not take a partly
                // loaded catalog as usable; the loop then tries the next directory.
                NgCatalog.Instance = null;
            }
        }
        return false;
    }

    /// <summary>
    /// Feeds ExportCore from the TrLevel data with tenFormat false, so sub-function and action
    /// codes are read with the non-TEN mapping.
    /// </summary>
    public static void Export(TrLevel trLevel, Room[] tombRooms, ObjectRegistry registry, List<string> warnings)
    {
        bool ng = trLevel.IsNg;
        ExportCore(tombRooms, trLevel.Rooms.Length,
            roomIdx => (trLevel.Rooms[roomIdx].NumX, trLevel.Rooms[roomIdx].NumZ),
            (roomIdx, x, z) =>
            {
                // Sectors are stored column by column: index = x * NumZ + z, so with NumZ = 4 the
                // sector (2,1) is entry 9.
                List<ParsedFloorData>? floorInfo = trLevel.Rooms[roomIdx].Sectors[x * trLevel.Rooms[roomIdx].NumZ + z].FloorInfo;
                if (floorInfo == null)
                    return null;
                // Only the first floor-data entry that carries a trigger is used; any later ones
                // in the same sector are ignored.
                return floorInfo.FirstOrDefault(f => f.Trigger != null)?.Trigger;
            },
            ng, false, registry, warnings);
    }

    /// <summary>
    /// The callbacks let one decode-and-merge path serve different level formats; size returns
    /// (numX, numZ), and getTrigger returns null for a sector without a trigger.
    /// </summary>
    internal static void ExportCore(Room[] tombRooms, int roomCount, Func<int, (int W, int H)> size,
        Func<int, int, int, TrTrigger?> getTrigger, bool ng, bool tenFormat,
        ObjectRegistry registry, List<string> warnings)
    {
        // The catalog is only sought for NG levels outside the TEN format; in every other case
        // timers use the plain byte split.
        bool catalog = ng && !tenFormat && EnsureNgCatalog();
        // Both flags live for one export call, so each of these warnings is added at most once per
        // call, however many rooms hit it.
        bool warnedCatalog = false;
        bool warnedUnknown = false;
        // Reference equality gives two distinct instances separate ids even if they compare equal;
        // ids are handed out in first-seen order and shared across all rooms.
        var targetIds = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        // visit rooms in level order so the target ids used in the signatures are deterministic
        for (int rIdx = 0; rIdx < roomCount && rIdx < tombRooms.Length; ++rIdx)
        {
            // Null room slots and rooms with zero width or depth produce no triggers.
            Room room = tombRooms[rIdx];
            var (numX, numZ) = size(rIdx);
            if (room is null || numX == 0 || numZ == 0)
                continue;

            // first pass: decode every sector's trigger into specs
            var sectorSpecs = new List<Spec>[numX, numZ];
            // Stays null for sectors with no trigger or with all actions skipped, which keeps them
            // out of merging; a string holds the spec signatures in action order, so sectors merge
            // only with the same actions in the same order.
            var sectorSignatures = new string?[numX, numZ];
            for (int x = 0; x < numX; ++x)
                for (int z = 0; z < numZ; ++z)
                {
                    TrTrigger? t = getTrigger(rIdx, x, z);
                    if (t is null)
                        continue;
                    List<Spec> specs = Decode(t, ng, catalog, registry, targetIds, warnings, rIdx, x, z, ref warnedCatalog, ref warnedUnknown, tenFormat);
                    if (specs.Count != 0)
                    {
                        sectorSpecs[x, z] = specs;
                        sectorSignatures[x, z] = string.Join(";", specs.Select(s => s.Signature));
                    }
                }

            // second pass: merge maximal rectangles of identical specs into one trigger area
            var used = new bool[numX, numZ];
            // Greedy scan, row by row: a rectangle first grows along x, then down in z while the
            // whole x span of the next row matches. Example: A at (0,0),(1,0),(0,1),(1,1),(2,1)
            // gives (0,0)-(1,1), and later (2,1) alone.
            for (int z = 0; z < numZ; ++z)
                for (int x = 0; x < numX; ++x)
                {
                    string? sig = sectorSignatures[x, z];
                    if (sig is null || used[x, z])
                        continue;
                    int x2 = x;
                    // Cells already taken by a rectangle that grew down from an earlier row stop
                    // the growth even when their signature matches.
                    while (x2 + 1 < numX && !used[x2 + 1, z] && sectorSignatures[x2 + 1, z] == sig)
                        ++x2;
                    int z2 = z;
                    while (z2 + 1 < numZ)
                    {
                        bool same = true;
                        for (int cx = x; cx <= x2 && same; ++cx)
                            same = !used[cx, z2 + 1] && sectorSignatures[cx, z2 + 1] == sig;
                        if (!same)
                            break;
                        ++z2;
                    }
                    // Marking the whole rectangle keeps its other cells from starting rectangles
                    // of their own later in the scan.
                    for (int cx = x; cx <= x2; ++cx)
                        for (int cz = z; cz <= z2; ++cz)
                            used[cx, cz] = true;

                    // The top-left sector's specs stand for the whole area; that is valid because
                    // every cell has the same signature, object identity included.
                    foreach (Spec s in sectorSpecs[x, z]!)
                    {
                        // RectangleInt2 takes inclusive corners. A resolved object becomes the
                        // target directly; any other target is its raw key wrapped as a ushort
                        // parameter. No Extra value means a null Extra.
                        var ti = new TriggerInstance(new RectangleInt2(x, z, x2, z2))
                        {
                            TriggerType = s.Type,
                            TargetType = s.TargetType,
                            Target = s.TargetObject as ITriggerParameter
                                ?? new TriggerParameterUshort(s.TargetKey, null),
                            Timer = new TriggerParameterUshort(s.Timer, null),
                            Extra = s.Extra.HasValue ? new TriggerParameterUshort(s.Extra.Value, null) : null,
                            OneShot = s.OneShot,
                            CodeBits = s.CodeBits
                        };
                        // A failure here drops only this trigger, with a warning naming its area;
                        // the other specs and rectangles still go on.
                        try { room.AddObject(room.Level, ti); }
                        catch (Exception ex) { warnings.Add($"Room {rIdx}: trigger at ({x},{z})-({x2},{z2}) skipped: {ex.Message}"); }
                    }
                }
        }
    }

    // one floor's trigger data -> one spec per action
    private static List<Spec> Decode(TrTrigger t, bool ng, bool catalog, ObjectRegistry reg,
        Dictionary<object, int> ids, List<string> warnings,
        int roomIdx, int x, int z, ref bool warnedCatalog, ref bool warnedUnknown, bool ten = false)
    {
        // Comes back empty for an unknown sub-function, and the caller then leaves the sector
        // without a signature.
        var specs = new List<Spec>();
        string ctx = $"room {roomIdx} sector ({x},{z})";
        // Codes 0–11 cast directly. 12–16 depend on format: 13 is Skeleton in TEN and Monkey
        // otherwise, and 12 is ConditionNg only for NG outside TEN. 16 in TEN, above 16 or
        // negative yields null.
        TriggerType? decodedType = t.SubFunction switch
        {
            >= 0 and <= 11 => (TriggerType)t.SubFunction,
            12 => ng && !ten ? TriggerType.ConditionNg : TriggerType.Climb,
            13 => ten ? TriggerType.Skeleton : TriggerType.Monkey,
            14 => ten ? TriggerType.TightRope : TriggerType.Skeleton,
            15 => ten ? TriggerType.Crawl : TriggerType.TightRope,
            16 when !ten => TriggerType.Crawl,
            _ => null
        };
        if (decodedType is null)
        {
            warnings.Add($"Trigger in {ctx} skipped: unknown trigger type {t.SubFunction}");
            return specs;
        }
        TriggerType type = decodedType.Value;
        // Setup layout: bits 0–7 timer, bit 8 one-shot, bits 9–13 code bits. Example: 0x3F05 gives
        // timer 5, one-shot and code bits 0x1F.
        bool oneShot = (t.Setup & 0x100) != 0;
        // condition triggers keep their extra parameter in Setup bits 9..15 instead of code bits
        byte codeBits = type == TriggerType.ConditionNg ? (byte)0x1F : (byte)((t.Setup >> 9) & 0x1F);
        ushort timer = (ushort)(t.Setup & 0xFF);
        ushort? extra = null;
        if (type == TriggerType.ConditionNg)
        {
            // Seven bits (9–15) give 0–127; 0 means no extra.
            int conditionExtra = (t.Setup >> 9) & 0x7F;
            extra = conditionExtra == 0 ? null : (ushort)conditionExtra;
        }
        foreach (TrTriggerAction a in t.Actions)
        {
            // in the TEN format only the first action carries the trigger's type and setup
            bool first = !ten || specs.Count == 0;
            // Later TEN actions become plain Trigger specs with the Spec defaults: timer 0, not
            // one-shot, no extra, code bits 0x1F.
            var spec = first
                ? new Spec
                {
                    Type = type,
                    OneShot = oneShot,
                    CodeBits = codeBits,
                    Timer = timer,
                    Extra = extra
                }
                : new Spec { Type = TriggerType.Trigger };

            switch (a.Type)
            {
                case 0:
                case 6:
                    {
                        spec.TargetType = a.Type == 0 ? TriggerTargetType.Object : TriggerTargetType.Target;
                        // Item indices for both object and target actions are looked up in the
                        // same moveable map.
                        if (!reg.Items.TryGetValue(a.Param, out MoveableInstance? mi))
                        {
                            warnings.Add($"Trigger in {ctx}: no moveable with item index {a.Param}, action skipped");
                            // continue drops only this action; the remaining actions of the
                            // trigger are still decoded.
                            continue;
                        }
                        spec.TargetObject = mi;
                        break;
                    }
                case 1:
                    {
                        spec.TargetType = TriggerTargetType.Camera;
                        // Outside TEN only the low 7 bits select the camera, so a parameter of
                        // 0x85 resolves camera 5; the warning prints the full parameter.
                        if (!reg.Cameras.TryGetValue(ten ? a.Param : a.Param & 0x7F, out CameraInstance? ci))
                        {
                            warnings.Add($"Trigger in {ctx}: no camera with index {a.Param}, action skipped");
                            continue;
                        }
                        spec.TargetObject = ci;
                        // Camera extra: bits 0–7 replace the timer, and bit 8 sets one-shot only
                        // for later TEN actions. Bits 9–14 are written onto the shared camera
                        // object, so for a camera reached by several triggers the last one decoded
                        // wins.
                        if (a.HasExtra)
                        {
                            spec.Timer = (ushort)(a.Extra & 0xFF);
                            if (!first)
                                spec.OneShot = (a.Extra & 0x100) != 0;
                            if (ci.CameraMode != CameraInstanceMode.Sniper)
                                ci.MoveTimer = (byte)((a.Extra >> 9) & 0x3F);
                        }
                        break;
                    }
                case 2:
                    {
                        spec.TargetType = TriggerTargetType.Sink;
                        if (!reg.Sinks.TryGetValue(a.Param, out SinkInstance? sk))
                        {
                            warnings.Add($"Trigger in {ctx}: no sink with index {a.Param}, action skipped");
                            continue;
                        }
                        spec.TargetObject = sk;
                        break;
                    }
                case 3:
                    // These targets carry no object, so they are stored as raw keys and compared
                    // in signatures by that number.
                    spec.TargetType = TriggerTargetType.FlipMap; spec.TargetKey = a.Param; break;
                case 4:
                    spec.TargetType = TriggerTargetType.FlipOn; spec.TargetKey = a.Param; break;
                case 5:
                    spec.TargetType = TriggerTargetType.FlipOff; spec.TargetKey = a.Param; break;
                case 7:
                    spec.TargetType = TriggerTargetType.FinishLevel; spec.TargetKey = a.Param; break;
                case 8:
                    spec.TargetType = TriggerTargetType.PlayAudio; spec.TargetKey = a.Param; break;
                case 10:
                    spec.TargetType = TriggerTargetType.Secret; spec.TargetKey = a.Param; break;
                case 9:
                case 11:
                    {
                        spec.TargetType = a.Type == 9 ? TriggerTargetType.FlipEffect : TriggerTargetType.ActionNg;
                        spec.TargetKey = a.Param;
                        if (a.HasExtra)
                        {
                            // The split timer and extra replace the values taken from Setup for
                            // this action.
                            DecodeRealTimer(spec.TargetType, type, a.Param, a.Extra, catalog, out ushort tm, out ushort? ex);
                            spec.Timer = tm;
                            spec.Extra = ex;
                            // When no catalog is in use, the byte-split warning is added at most
                            // once per export call.
                            if (!catalog && !warnedCatalog)
                            {
                                warnedCatalog = true;
                                warnings.Add("NG flipeffect/action timers were split low byte / high byte because "
                                    + "NgCatalog.xml was not found (looked in Catalogs\\ next to the app and next to TombLib.dll)");
                            }
                        }
                        break;
                    }
                case 12:
                    {
                        spec.TargetType = TriggerTargetType.FlyByCamera;
                        // Flyby cameras are matched by sequence number, not by an item index.
                        if (!reg.FlybyBySequence.TryGetValue(a.Param, out FlybyCameraInstance? fc))
                        {
                            warnings.Add($"Trigger in {ctx}: no flyby camera with sequence {a.Param}, action skipped");
                            continue;
                        }
                        spec.TargetObject = fc;
                        // As with cameras, extra bit 8 sets one-shot only on later TEN actions;
                        // first actions keep the one-shot bit from Setup.
                        if (!first && a.HasExtra)
                            spec.OneShot = (a.Extra & 0x100) != 0;
                        break;
                    }
                case 13:
                    spec.TargetType = TriggerTargetType.ParameterNg; spec.TargetKey = a.Param; break;
                case 14:
                    spec.TargetType = TriggerTargetType.Fmv; spec.TargetKey = a.Param; break;
                case 15:
                    spec.TargetType = TriggerTargetType.TimerfieldNg; spec.TargetKey = a.Param; break;
                // The guards apply the event-set handling only to TEN; elsewhere 16 and 17 fall
                // through to the default case.
                case 16 when ten:
                case 17 when ten:
                    warnings.Add("Trigger in " + ctx + ": event set action skipped (event sets are not exported yet)");
                    continue;
                default:
                    // unknown action types are reported once, the level stays loadable without them
                    if (!warnedUnknown)
                    {
                        warnedUnknown = true;
                        warnings.Add($"Trigger action type {a.Type} (first seen in {ctx}) is not known and was skipped; " +
                            "older NGLE levels store inline data blocks this way");
                    }
                    continue;
            }

            // signature: object targets by identity, all others by their key
            if (spec.TargetObject is not null)
            {
                // A new object gets the next free id (0, then 1, …), so equal signatures across
                // sectors mean the very same instance. A null Extra prints as nothing between its
                // separators.
                if (!ids.TryGetValue(spec.TargetObject, out int oid))
                    ids[spec.TargetObject] = oid = ids.Count;
                spec.Signature = $"{(int)spec.Type}|{(int)spec.TargetType}|o{oid}|{spec.Timer}|{spec.Extra}|{spec.OneShot}|{spec.CodeBits}";
            }
            else
                spec.Signature = $"{(int)spec.Type}|{(int)spec.TargetType}|k{spec.TargetKey}|{spec.Timer}|{spec.Extra}|{spec.OneShot}|{spec.CodeBits}";
            specs.Add(spec);
        }
        return specs;
    }

    // NG stores a flipeffect/action timer as one 16-bit value; how it splits into
    // timer and extra depends on the target and trigger type, which the NG catalog records.
    private static void DecodeRealTimer(TriggerTargetType targetType, TriggerType type, ushort target, ushort real,
        bool catalog, out ushort timer, out ushort? extra)
    {
        // The catalog decoder may return null for either part; a null timer becomes 0, while a
        // null extra stays null.
        if (catalog)
        {
            NgParameterInfo.DecodeNGRealTimer(targetType, type, target, real, 0, out ushort? t, out ushort? e);
            timer = t ?? 0;
            extra = e;
            return;
        }
        // no catalog: plain low byte / high byte split
        timer = (ushort)(real & 0xFF);
        extra = (ushort)(real >> 8) == 0 ? null : (ushort)(real >> 8);
    }

    // one decoded trigger; converted to a TombLib TriggerInstance once the area is known
    private sealed class Spec
    {
        public TriggerType Type;
        public TriggerTargetType TargetType;
        /// <summary>
        /// Set for moveable, camera, sink and flyby targets; otherwise TargetKey holds the raw
        /// action parameter.
        /// </summary>
        public object? TargetObject;
        public ushort TargetKey;
        public ushort Timer;
        public ushort? Extra;
        public bool OneShot;
        /// <summary>
        /// 0x1F is the value used when no code bits come from Setup, as for later TEN actions and
        /// for condition triggers.
        /// </summary>
        public byte CodeBits = 0x1F;
        /// <summary>
        /// Filled in by Decode just before the spec is added; ExportCore joins these to compare
        /// sectors.
        /// </summary>
        public string Signature = "";
    }
}
