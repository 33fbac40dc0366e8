// Stand-in for TombLib, the level editor's library: only the members PRJ2 Extractor calls.
// Objects are plain data; Prj2Writer lists their public properties.
using System.Numerics;
using TombLib.Wad;

namespace TombLib.LevelData;

public enum LightType { Point, Shadow, Spot, Sun, FogBulb }

public enum CameraInstanceMode { Default, Locked, Sniper }

public enum SoundSourcePlayMode { Automatic, Always, OnlyInBaseRoom, OnlyInAlternateRoom }

public enum PortalDirection { Floor, Ceiling, WallPositiveZ, WallNegativeZ, WallPositiveX, WallNegativeX }

public enum PortalOpacity { None, SolidFaces, TraversableFaces }

public enum TriggerType
{
    Trigger, Pad, Switch, Key, Pickup, Heavy, Antipad, Combat, Dummy, Antitrigger, HeavySwitch, HeavyAntitrigger,
    Monkey, Skeleton, TightRope, Crawl, Climb, ConditionNg
}

public enum TriggerTargetType
{
    Object, Camera, Sink, FlipMap, FlipOn, FlipOff, Target, FinishLevel, PlayAudio, FlipEffect, Secret, ActionNg,
    FlyByCamera, ParameterNg, Fmv, TimerfieldNg
}

/// <summary>What a trigger's target, timer or extra can be: an object, or a plain number.</summary>
public interface ITriggerParameter { }

public sealed class TriggerParameterUshort : ITriggerParameter
{
    public ushort Key { get; }
    public TriggerParameterUshort(ushort key, object? nameSource) => Key = key;
    public override string ToString() => Key.ToString();
}

public interface IRotateableYX
{
    void SetArbitaryRotationsYX(float rotationY, float rotationX);
}

public abstract class ObjectInstance
{
    /// <summary>The room that holds the object, set by Room.AddObject.</summary>
    public Room? Room { get; internal set; }
}

public abstract class PositionBasedObjectInstance : ObjectInstance
{
    /// <summary>Room-local position, Y up.</summary>
    public Vector3 Position { get; set; }
    public string LuaName { get; set; } = "";
}

public sealed class MoveableInstance : PositionBasedObjectInstance, ITriggerParameter
{
    public WadMoveableId WadObjectId { get; set; }
    public float RotationY { get; set; }
    public float RotationX { get; set; }
    public float Roll { get; set; }
    public Vector3 Color { get; set; } = Vector3.One;
    public short Ocb { get; set; }
    public byte CodeBits { get; set; }
    public bool ClearBody { get; set; }
    public bool Invisible { get; set; }
}

public sealed class StaticInstance : PositionBasedObjectInstance
{
    public WadStaticId WadObjectId { get; set; }
    public float RotationY { get; set; }
    public float Scale { get; set; } = 1;
    public Vector3 Color { get; set; } = Vector3.One;
    public uint? ScriptId { get; set; }
}

public sealed class LightInstance : PositionBasedObjectInstance, IRotateableYX
{
    public LightType Type { get; }
    public Vector3 Color { get; set; } = Vector3.One;
    public float Intensity { get; set; }
    public float InnerRange { get; set; }
    public float OuterRange { get; set; }
    public float InnerAngle { get; set; }
    public float OuterAngle { get; set; }
    public float RotationY { get; set; }
    public float RotationX { get; set; }
    public bool CastDynamicShadows { get; set; }

    public LightInstance(LightType type) => Type = type;

    public void SetArbitaryRotationsYX(float rotationY, float rotationX) { RotationY = rotationY; RotationX = rotationX; }
}

public sealed class CameraInstance : PositionBasedObjectInstance, ITriggerParameter
{
    public CameraInstanceMode CameraMode { get; set; }
    public byte MoveTimer { get; set; }
    public bool GlideOut { get; set; }
}

public sealed class FlybyCameraInstance : PositionBasedObjectInstance, ITriggerParameter, IRotateableYX
{
    public ushort Sequence { get; set; }
    public ushort Number { get; set; }
    public short Timer { get; set; }
    public ushort Flags { get; set; }
    public float Speed { get; set; }
    public float Fov { get; set; }
    public float Roll { get; set; }
    public float RotationY { get; set; }
    public float RotationX { get; set; }

    public FlybyCameraInstance(object? moveable) { }

    public void SetArbitaryRotationsYX(float rotationY, float rotationX) { RotationY = rotationY; RotationX = rotationX; }
}

public sealed class SinkInstance : PositionBasedObjectInstance, ITriggerParameter
{
    public short Strength { get; set; }
}

public sealed class SoundSourceInstance : PositionBasedObjectInstance
{
    public int SoundId { get; set; }
    public SoundSourcePlayMode PlayMode { get; set; }
}

public sealed class TriggerInstance : ObjectInstance
{
    public RectangleInt2 Area { get; }
    public TriggerType TriggerType { get; set; }
    public TriggerTargetType TargetType { get; set; }
    public ITriggerParameter? Target { get; set; }
    public ITriggerParameter? Timer { get; set; }
    public ITriggerParameter? Extra { get; set; }
    public bool OneShot { get; set; }
    public byte CodeBits { get; set; } = 0x1F;

    public TriggerInstance(RectangleInt2 area) => Area = area;
}

public sealed class PortalInstance : ObjectInstance
{
    public RectangleInt2 Area { get; }
    public PortalDirection Direction { get; }
    public Room AdjoiningRoom { get; }
    public PortalOpacity Opacity { get; set; }

    public PortalInstance(RectangleInt2 area, PortalDirection direction, Room adjoiningRoom)
    {
        Area = area;
        Direction = direction;
        AdjoiningRoom = adjoiningRoom;
    }
}
