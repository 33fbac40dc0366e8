// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
// It writes a plain UTF-8 text listing of the level, one line each, not the editor's real .prj2 format.
using System.Globalization;
using System.Text;

namespace TombLib.LevelData.IO;

public static class Prj2Writer
{
    /// <summary>
    /// The filter is never read in this stub, and every room slot that is not null is written; in
    /// TombLib a filter limits which rooms and objects are saved.
    /// </summary>
    public static void SaveToPrj2(string path, Level level, object? filter = null)
    {
        var output = new StringBuilder();
        void Line(FormattableString text) => output.AppendLine(text.ToString(CultureInfo.InvariantCulture));
        int IndexOf(Room? room) => room == null ? -1 : Array.IndexOf(level.Rooms, room);

        Line($"game {level.Settings.GameVersion}");
        foreach (LevelTexture texture in level.Settings.Textures)
            Line($"texture {texture.Path} {texture.Width}x{texture.Height}");

        for (int i = 0; i < level.Rooms.Length; i++)
        {
            if (level.Rooms[i] is not { } room)
                continue;
            RoomProperties p = room.Properties;
            Line($"room {i} \"{room.Name}\" position {room.Position} size {room.NumXSectors}x{room.NumZSectors} alternate {IndexOf(room.AlternateRoom)} group {room.AlternateGroup} type {p.Type} horizon {p.FlagHorizon} outside {p.FlagOutside} nolensflare {p.FlagNoLensflare} damage {p.FlagDamage} cold {p.FlagCold} tags [{string.Join(", ", p.Tags)}]");

            for (int x = 0; x < room.NumXSectors; x++)
                for (int z = 0; z < room.NumZSectors; z++)
                {
                    Sector s = room.Sectors[x, z];
                    Line($"  sector ({x},{z}) {s.Type} flags {s.Flags} floor {s.Floor.XnZn},{s.Floor.XpZn},{s.Floor.XnZp},{s.Floor.XpZp} split {s.Floor.DiagonalSplit} xz {s.Floor.SplitDirectionIsXEqualsZ} ceiling {s.Ceiling.XnZn},{s.Ceiling.XpZn},{s.Ceiling.XnZp},{s.Ceiling.XpZp} split {s.Ceiling.DiagonalSplit} xz {s.Ceiling.SplitDirectionIsXEqualsZ}");
                    foreach (var (face, area) in s.FaceTextures)
                        Line($"  face ({x},{z}) {face} texture {level.Settings.Textures.IndexOf(area.Texture!)} coords {area.TexCoord0} {area.TexCoord1} {area.TexCoord2} {area.TexCoord3} blend {area.BlendMode} doublesided {area.DoubleSided}");
                }

            foreach (PortalInstance portal in room.Portals)
                Line($"  portal {portal.Direction} area {portal.Area} room {IndexOf(portal.AdjoiningRoom)} opacity {portal.Opacity}");

            foreach (ObjectInstance instance in room.Objects)
            {
                var values = instance.GetType().GetProperties()
                    .Where(property => property.Name != nameof(ObjectInstance.Room))
                    .Select(property => string.Create(CultureInfo.InvariantCulture, $"{property.Name}={property.GetValue(instance)}"));
                Line($"  object {instance.GetType().Name} {string.Join(" ", values)}");
            }

            foreach (TriggerInstance trigger in room.Triggers)
            {
                string target = trigger.Target is ObjectInstance o
                    ? $"{o.GetType().Name} #{o.Room?.Objects.IndexOf(o)} in room {IndexOf(o.Room)}"
                    : trigger.Target?.ToString() ?? "-";
                Line($"  trigger area {trigger.Area} type {trigger.TriggerType} target {trigger.TargetType} {target} timer {trigger.Timer} extra {trigger.Extra?.ToString() ?? "-"} oneshot {trigger.OneShot} codebits {trigger.CodeBits}");
            }
        }

        File.WriteAllText(path, output.ToString(), new UTF8Encoding(false));
    }
}
