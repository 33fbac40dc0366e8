/*
 * Converts the decoded level's object lists into TombLib instances and adds each one to a TombLib
 * room. Statics and lights are read room by room and go into the room at the same index in the
 * rooms array, so the two room lists must line up. Moveables, AI objects, cameras and flyby
 * cameras carry a room index that RoomOf checks, while sinks and sound sources have none and are
 * placed by a position search in RoomAt. Every position goes through Local, and skipped objects
 * leave a warning. Moveables, cameras, sinks and the first flyby camera of each sequence are
 * recorded in the registry for later lookup.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using TombLib.LevelData;
using TombLib.Wad;

namespace PRJ2_Extractor.Core;

/// <summary>Places the level's objects (statics, lights, moveables, AI objects, cameras, flyby
/// cameras, sinks and sound sources) into their rooms.</summary>
internal static class TenObjects
{
    /// <summary>The format's color floats are [0,1] but TombLib's [0,2]: double them.</summary>
    private static Vector3 Color(Vector4 c) => new(c.X * 2, c.Y * 2, c.Z * 2);

    // Rotation ordinals: 65536 per full turn, 16384 == 90°.
    private static float Degrees(ushort angle) => angle * (360f / (1 << 16));
    /// <summary>
    /// A negative short is read as its unsigned bit pattern, so -16384 becomes 49152 and then 270°,
    /// the same turn as its unsigned form.
    /// </summary>
    private static float Degrees(short angle) => Degrees((ushort)angle);

    private static TombLib.LevelData.Room? RoomOf(
        TombLib.LevelData.Room[] rooms,
        int index,
        string what,
        List<string> warnings)
    {
        // Casting to uint turns a negative index into a huge value, so this single comparison
        // rejects both negative indexes and those past the end.
        if ((uint)index >= (uint)rooms.Length)
        {
            warnings.Add($"{what} skipped: invalid room {index}");
            return null;
        }

        return rooms[index];
    }

    /// <summary>A world point in the room's local coordinates, with a positive Y upward.</summary>
    private static Vector3 Local(TombLib.LevelData.Room room, int x, int y, int z)
        => new(x - room.Position.X * 1024, -y - room.Position.Y, z - room.Position.Z * 1024);

    public static void Add(
        TenLevel ten,
        TombLib.LevelData.Room[] rooms,
        ObjectRegistry registry,
        List<string> warnings)
    {
        // Indexes ten.Rooms and rooms in step, so rooms must hold at least as many entries as
        // ten.Rooms, in the same order.
        for (var index = 0; index < ten.Rooms.Count; index++)
        {
            var tenRoom = ten.Rooms[index];
            var room = rooms[index];

            foreach (var s in tenRoom.Statics)
            {
                var instance = new StaticInstance
                {
                    WadObjectId = new WadStaticId((uint)s.Slot),
                    Position = Local(room, s.X, s.Y, s.Z),
                    RotationY = Degrees(s.RotY),
                    Scale = s.Scale,
                    Color = Color(s.Color),
                    LuaName = s.Name,
                };
                room.AddObject(room.Level, instance);
            }

            foreach (var l in tenRoom.Lights)
            {
                // Codes 0, 2, 3 and 4 map to specific types; 1 and any other value fall back to a
                // point light.
                var type = l.Type switch
                {
                    0 => LightType.Sun,
                    2 => LightType.Spot,
                    3 => LightType.Shadow,
                    4 => LightType.FogBulb,
                    _ => LightType.Point,
                };
                // The light color is doubled into TombLib's [0,2] range as Color does, but it is
                // built from separate R, G and B fields.
                var instance = new LightInstance(type)
                {
                    Position = Local(room, l.X, l.Y, l.Z),
                    Color = new Vector3(l.R, l.G, l.B) * 2,
                    Intensity = l.Intensity,
                    CastDynamicShadows = l.CastShadows,
                };
                switch (type)
                {
                    case LightType.Point or LightType.Shadow or LightType.FogBulb:
                        // Ranges are stored in world units and divided by 1024 to give sector
                        // units, so an In of 2048 becomes 2.0.
                        instance.InnerRange = l.In / 1024f;
                        instance.OuterRange = l.Out / 1024f;
                        break;
                    case LightType.Spot:
                        // For spots, In and Out are cone angles passed through unchanged, while
                        // Length and Cutoff supply the ranges.
                        instance.InnerAngle = l.In;
                        instance.OuterAngle = l.Out;
                        instance.InnerRange = l.Length / 1024f;
                        instance.OuterRange = l.Cutoff / 1024f;
                        // The direction's Y is negated to match the upward Y that Local produces.
                        SetDirection(instance, new Vector3(l.Dx, -l.Dy, l.Dz));
                        break;
                    case LightType.Sun:
                        SetDirection(instance, new Vector3(l.Dx, -l.Dy, l.Dz));
                        break;
                }

                room.AddObject(room.Level, instance);
            }
        }

        foreach (var m in ten.Items)
        {
            var room = RoomOf(
                rooms,
                m.Room,
                $"Moveable (ID {m.ObjectNumber}) '{m.Name}'",
                warnings);
            if (room is null)
                continue;

            // Flags bits 9 to 13 hold the code bits, bit 7 clears the body and bit 8 hides it; for
            // example, Flags 0x3F00 gives CodeBits 31 and Invisible. Roll is the negated Z
            // rotation.
            var instance = new MoveableInstance
            {
                WadObjectId = new WadMoveableId((ushort)m.ObjectNumber),
                Position = Local(room, m.X, m.Y, m.Z),
                RotationY = Degrees(m.RotY),
                RotationX = Degrees(m.RotX),
                Roll = -Degrees(m.RotZ),
                Color = Color(m.Color),
                Ocb = m.TriggerFlags,
                CodeBits = (byte)((m.Flags >> 9) & 31),
                ClearBody = (m.Flags & 128) is not 0,
                Invisible = (m.Flags & 256) is not 0,
                LuaName = m.Name,
            };
            room.AddObject(room.Level, instance);
            // The registry key is the item's position in ten.Items, found with IndexOf.
            registry.Items[ten.Items.IndexOf(m)] = instance;
        }

        foreach (var a in ten.AiObjects)
        {
            var room = RoomOf(
                rooms,
                a.Room,
                $"AI object (ID {a.ObjectNumber}) '{a.Name}'",
                warnings);
            if (room is null)
                continue;

            // AI objects also become moveables, but their code bits sit in Flags bits 1 to 5, and
            // they get no color, clear-body or invisible state and no registry entry.
            var instance = new MoveableInstance
            {
                WadObjectId = new WadMoveableId((ushort)a.ObjectNumber),
                Position = Local(room, a.X, a.Y, a.Z),
                RotationY = Degrees(a.RotY),
                RotationX = Degrees(a.RotX),
                Roll = -Degrees(a.RotZ),
                Ocb = a.TriggerFlags,
                CodeBits = (byte)((a.Flags >> 1) & 31),
                LuaName = a.Name,
            };
            room.AddObject(room.Level, instance);
        }

        foreach (var c in ten.Cameras)
        {
            var room = RoomOf(rooms, c.Room, $"Camera '{c.Name}'", warnings);
            if (room is null)
                continue;

            var instance = new CameraInstance
            {
                Position = Local(room, c.X, c.Y, c.Z),
                MoveTimer = (byte)c.Speed,
                GlideOut = (c.Flags & 2) is not 0,
                LuaName = c.Name,
            };
            // Flag bit 0 locks the camera and bit 1, read above, makes it glide out; without bit 0
            // the instance keeps its default mode.
            if ((c.Flags & 1) is not 0)
                instance.CameraMode = CameraInstanceMode.Locked;
            room.AddObject(room.Level, instance);
            registry.Cameras[ten.Cameras.IndexOf(c)] = instance;
        }

        foreach (var f in ten.FlybyCameras)
        {
            var room = RoomOf(
                rooms,
                f.Room,
                $"Flyby camera (sequence {f.Sequence}, number {f.Camera})",
                warnings);
            if (room is null)
                continue;

            // Speed is divided by 655 and Fov uses the same 65536-per-turn scale as Degrees. Roll
            // is reversed and wrapped into [0,360): a roll of 0 gives 0°, and 16384 gives
            // (65536-16384)·360/65536 = 270°.
            var instance = new FlybyCameraInstance(null)
            {
                Position = Local(room, f.X, f.Y, f.Z),
                Sequence = (ushort)f.Sequence,
                Number = (ushort)f.Camera,
                Timer = f.Timer,
                Flags = (ushort)f.Flags,
                Speed = (ushort)f.Speed / 655f,
                Fov = (ushort)f.Fov * (360f / (1 << 16)),
                Roll = (float)(((65536 - (ushort)f.Roll) * (360 / 65536d)) % 360),
            };
            // The camera aims at its target, using the offset from camera to target with Y negated
            // for the upward convention; dividing by 1024 has no effect after normalizing.
            SetDirection(instance, new Vector3(f.TargetX - f.X, -(f.TargetY - f.Y), f.TargetZ - f.Z) / 1024f);
            room.AddObject(room.Level, instance);
            // TryAdd keeps only the first flyby camera seen for each sequence number.
            registry.FlybyBySequence.TryAdd(f.Sequence, instance);
        }

        foreach (var s in ten.Sinks)
        {
            // Sinks carry no room index, so the containing room is found from their world
            // position.
            var room = RoomAt(ten, rooms, s.X, s.Y, s.Z);
            if (room is null)
            {
                warnings.Add($"Sink '{s.Name}' skipped: no room contains it");
                continue;
            }

            var instance = new SinkInstance
            {
                Position = Local(room, s.X, s.Y, s.Z),
                Strength = (short)s.Strength,
                LuaName = s.Name,
            };
            room.AddObject(room.Level, instance);
            registry.Sinks[ten.Sinks.IndexOf(s)] = instance;
        }

        foreach (var s in ten.SoundSources)
        {
            var room = RoomAt(ten, rooms, s.X, s.Y, s.Z);
            if (room is null)
            {
                warnings.Add($"Sound source '{s.Name}' skipped: no room contains it");
                continue;
            }

            // The sound's flags pick the play mode, depending on the room's alternate state.
            var play = SoundSourcePlayMode.Automatic;
            // 0x8000 is tested before 0x4000 and 0x2000, so it wins when several are set, and with
            // none set the source plays automatically. 0x8000 plays always in an alternated room.
            // 0x4000 limits play to the base room unless this is an alternated base room. 0x2000
            // limits play to the alternate room unless this is the alternate.
            if ((s.Flags & 0x8000) is not 0)
                play = room.Alternated ? SoundSourcePlayMode.Always : SoundSourcePlayMode.Automatic;
            else if ((s.Flags & 0x4000) is not 0)
                play = room.Alternated && !room.IsAlternate
                    ? SoundSourcePlayMode.Automatic
                    : SoundSourcePlayMode.OnlyInBaseRoom;
            else if ((s.Flags & 0x2000) is not 0)
                play = room.IsAlternate ? SoundSourcePlayMode.Automatic : SoundSourcePlayMode.OnlyInAlternateRoom;

            room.AddObject(
                room.Level,
                new SoundSourceInstance
                {
                    Position = Local(room, s.X, s.Y, s.Z),
                    SoundId = s.SoundId,
                    PlayMode = play,
                    LuaName = s.Name,
                });
        }
    }

    private static TombLib.LevelData.Room? RoomAt(
        TenLevel ten,
        TombLib.LevelData.Room[] rooms,
        int x,
        int y,
        int z)
    {
        // Returns the TombLib room for the first entry in ten.Rooms order whose bounds hold the
        // point, so overlapping rooms resolve to the earliest one.
        for (var index = 0; index < ten.Rooms.Count; index++)
        {
            var r = ten.Rooms[index];
            // The XZ footprint is half-open: a point at r.X + XSize*1024 lies outside this room.
            if (x < r.X || z < r.Z || x >= r.X + r.XSize * 1024 || z >= r.Z + r.ZSize * 1024)
                continue;

            // Y grows downward in the source coordinates, so TopHeight is the smaller bound; both
            // bounds are inclusive.
            if (y <= r.BottomHeight && y >= r.TopHeight)
                return rooms[index];
        }

        return null;
    }

    // Turns a direction vector into yaw and pitch in degrees.
    private static void SetDirection(TombLib.LevelData.IRotateableYX obj, Vector3 direction)
    {
        var unit = Vector3.Normalize(direction);
        // Asin gives the pitch from the unit vector's Y, clamped so rounding just past ±1 cannot
        // produce NaN.
        var pitch = (float)(Math.Asin(Math.Clamp(unit.Y, -1f, 1f)) * 180 / Math.PI);
        // Atan2(X, Z) measures yaw from +Z toward +X: a direction of (1,0,0) gives yaw 90° and
        // pitch 0°.
        var yaw = (float)(Math.Atan2(unit.X, unit.Z) * 180 / Math.PI);
        obj.SetArbitaryRotationsYX(yaw, pitch);
    }
}
