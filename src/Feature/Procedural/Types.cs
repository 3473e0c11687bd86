/*
 * Small enums for the procedural feature, where Mat is byte-backed so each value takes one byte.
 */
using System;
using Thexder.Core;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural
{
    internal enum ProcKind { Campaign, Single }

    internal enum Perch { Floor, Ceiling, Air, Wall }

    internal enum Mat : byte { Air, Mass, Beam, Thin, Step, Shoot, Acid, ConveyorLeft, ConveyorRight, Slide }
}
