/*
 * Four int-keyed dictionaries of moveable, camera, sink and flyby camera instances; the flyby
 * table is keyed by sequence.
 */
using System.Collections.Generic;
using TombLib.LevelData;

namespace PRJ2_Extractor.Core;

internal sealed class ObjectRegistry
{
    public readonly Dictionary<int, MoveableInstance> Items = new();
    public readonly Dictionary<int, CameraInstance> Cameras = new();
    public readonly Dictionary<int, SinkInstance> Sinks = new();
    public readonly Dictionary<int, FlybyCameraInstance> FlybyBySequence = new();
}
