// Stand-in for the game's double-precision space (Vector3d, QuaternionD, KSP.Sim Position/Vector/Rotation, MathDP, frames and the physics space): real arithmetic.
using System;
using KSP.Sim;
using UnityEngine;

public partial struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => default;
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { var m = magnitude; return m > 1e-15 ? this / m : zero; } }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new(a.x / d, a.y / d, a.z / d);
    public static explicit operator Vector3(Vector3d v) => new((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new(v.x, v.y, v.z);
    public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
}

public partial struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static QuaternionD identity => new(0, 0, 0, 1);
    public static QuaternionD Inverse(QuaternionD q) { var n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return new(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
    public static QuaternionD operator *(QuaternionD a, QuaternionD b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        // v + 2w(u×v) + 2u×(u×v), u = (x, y, z)
        var tx = 2 * (q.y * v.z - q.z * v.y); var ty = 2 * (q.z * v.x - q.x * v.z); var tz = 2 * (q.x * v.y - q.y * v.x);
        return new(v.x + q.w * tx + (q.y * tz - q.z * ty), v.y + q.w * ty + (q.z * tx - q.x * tz), v.z + q.w * tz + (q.x * ty - q.y * tx));
    }
    public static explicit operator Quaternion(QuaternionD q) => new((float)q.x, (float)q.y, (float)q.z, (float)q.w);
    public static implicit operator QuaternionD(Quaternion q) => new(q.x, q.y, q.z, q.w);
}

namespace KSP.Sim
{
    /// <summary>A frame of reference; the stand-in places every frame in one shared universe space.</summary>
    public partial interface ICoordinateSystem
    {
        Vector3d Origin { get; }
        QuaternionD Orientation { get; }
    }

    /// <summary>A fixed frame: origin and orientation in the universe space.</summary>
    public partial class CoordinateFrame : ICoordinateSystem
    {
        public CoordinateFrame(Vector3d origin, QuaternionD orientation) { Origin = origin; Orientation = orientation; }
        public Vector3d Origin { get; set; }
        public QuaternionD Orientation { get; set; }
    }

    internal static partial class Frames
    {
        public static Vector3d ToUniverse(ICoordinateSystem f, Vector3d local) => f == null ? local : f.Origin + f.Orientation * local;
        public static Vector3d FromUniverse(ICoordinateSystem f, Vector3d p) => f == null ? p : QuaternionD.Inverse(f.Orientation) * (p - f.Origin);
        public static Vector3d DirToUniverse(ICoordinateSystem f, Vector3d v) => f == null ? v : f.Orientation * v;
        public static Vector3d DirFromUniverse(ICoordinateSystem f, Vector3d v) => f == null ? v : QuaternionD.Inverse(f.Orientation) * v;
        public static QuaternionD RotToUniverse(ICoordinateSystem f, QuaternionD r) => f == null ? r : f.Orientation * r;
        public static QuaternionD RotFromUniverse(ICoordinateSystem f, QuaternionD r) => f == null ? r : QuaternionD.Inverse(f.Orientation) * r;
    }

    public partial struct Position
    {
        public ICoordinateSystem coordinateSystem;
        public Vector3d localPosition;
        public Position(ICoordinateSystem coordinateSystem, Vector3d localPosition) { this.coordinateSystem = coordinateSystem; this.localPosition = localPosition; }
        internal Vector3d Universe => Frames.ToUniverse(coordinateSystem, localPosition);
    }

    public partial struct Vector
    {
        public ICoordinateSystem coordinateSystem;
        public Vector3d vector;
        public Vector(ICoordinateSystem coordinateSystem, Vector3d vector) { this.coordinateSystem = coordinateSystem; this.vector = vector; }
    }

    public partial struct Rotation
    {
        public ICoordinateSystem coordinateSystem;
        public QuaternionD localRotation;
        public Rotation(ICoordinateSystem coordinateSystem, QuaternionD localRotation) { this.coordinateSystem = coordinateSystem; this.localRotation = localRotation; }
    }

    public static partial class MathDP
    {
        /// <summary>end − start, in the frame of <paramref name="end"/> (the parameters are declared end first).</summary>
        public static Vector Delta(Position end, Position start) =>
            new(end.coordinateSystem, end.localPosition - Frames.FromUniverse(end.coordinateSystem, start.Universe));
        public static Vector Normalize(Vector v) => new(v.coordinateSystem, v.vector.normalized);
    }

    /// <summary>The physics space: Unity world coordinates, round-tripping through the universe space.</summary>
    public partial interface IPhysicsSpaceProvider
    {
        Transform transform { get; }
        Position PhysicsToPosition(Vector3 physicsPosition);
        Vector PhysicsToVector(Vector3 physicsVector);
        Rotation PhysicsToRotation(Quaternion physicsRotation);
        Vector3d PositionToPhysics(Position position);
        Vector3d VectorToPhysics(Vector vector);
        QuaternionD RotationToPhysics(Rotation rotation);
    }
}

namespace KSP.Sim.impl
{
    /// <summary>The physics space's object; vessels in the scene are its children.</summary>
    public partial class PhysicsSpace : MonoBehaviour, IPhysicsSpaceProvider
    {
        /// <summary>The universe frame the world coordinates are measured in (the floating origin sits at the world origin).</summary>
        public readonly CoordinateFrame Frame = new(Vector3d.zero, QuaternionD.identity);
        /// <summary>
        /// Frame is created once at the universe origin with no rotation and nothing here moves it,
        /// so physics coordinates and universe coordinates are the same numbers in this stub. In
        /// the game, the physics space's frame follows a floating origin that shifts.
        /// </summary>
        public Position PhysicsToPosition(Vector3 p) => new(Frame, p);
        public Vector PhysicsToVector(Vector3 v) => new(Frame, v);
        public Rotation PhysicsToRotation(Quaternion r) => new(Frame, r);
        public Vector3d PositionToPhysics(Position p) => Frames.FromUniverse(Frame, p.Universe);
        public Vector3d VectorToPhysics(Vector v) => Frames.DirFromUniverse(Frame, Frames.DirToUniverse(v.coordinateSystem, v.vector));
        public QuaternionD RotationToPhysics(Rotation r) => Frames.RotFromUniverse(Frame, Frames.RotToUniverse(r.coordinateSystem, r.localRotation));
    }
}
