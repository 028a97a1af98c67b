// Stand-in for the game's camera, written for this project from the mod's call sites. It is not
// the game's code: plain perspective math. ECL is the ecliptic frame (metres); EGO is the same axes
// centred on the camera (ego = ecl - PositionEcl). Clip X points right, clip Y down, W is the
// depth along the forward axis; screen pixels are ((ndcX + 1) / 2 * width, (ndcY + 1) / 2 * height).
using Brutal.Numerics;

namespace KSA;

/// <summary>A ray from the camera in EGO space; Direction is a unit vector.</summary>
public readonly record struct CameraRay(double3 Origin, double3 Direction);

public sealed class Camera
{
    /// <summary>The clip Z of every point (the near distance of an infinite reversed-depth projection).</summary>
    public const double NearPlane = 1.0;

    private double3 _forward = new(1, 0, 0), _up = new(0, 0, 1), _right = new(0, -1, 0);

    public Camera(int2 framebufferSize, float fieldOfViewDegrees = 60f)
    {
        FramebufferSize = framebufferSize;
        SetFieldOfView(fieldOfViewDegrees);
    }

    public double3 PositionEcl { get; set; }
    public int2 FramebufferSize { get; set; }
    /// <summary>Vertical field of view in degrees.</summary>
    public float FieldOfView { get; private set; }
    public Vehicle? FollowTarget { get; private set; }

    public double3 GetForwardEcl() => _forward;

    public void SetFieldOfView(float degrees) => FieldOfView = Math.Clamp(degrees, 1e-4f, 179f);

    /// <summary>Aims the camera; <paramref name="upEcl"/> only needs to be roughly up (not along forward).</summary>
    public void LookAt(double3 forwardEcl, double3 upEcl)
    {
        var forward = double3.Normalize(forwardEcl);
        var right = double3.Cross(forward, upEcl);
        if (right.Length() < 1e-9) right = double3.Cross(forward, Math.Abs(forward.Z) < 0.9 ? new double3(0, 0, 1) : new double3(1, 0, 0));
        _right = double3.Normalize(right);
        _forward = forward;
        _up = double3.Cross(_right, _forward);
    }

    /// <summary>Follows the vehicle: the camera sits at its position (see <see cref="UpdateFollow"/>).</summary>
    public void SetFollow(Vehicle vehicle, bool defaultOrientationCentered, bool resetMode)
    {
        FollowTarget = vehicle;
        if (defaultOrientationCentered) LookAt(vehicle.BoresightEcl, vehicle.UpEcl);
        UpdateFollow();
    }

    public void UpdateFollow()
    {
        if (FollowTarget is { } vehicle) PositionEcl = vehicle.GetPositionEcl();
    }

    public double3 EclToEgo(double3 ecl) => ecl - PositionEcl;

    private double Focal => 1.0 / Math.Tan(FieldOfView * Math.PI / 360.0);
    private double Aspect => FramebufferSize.Y > 0 ? (double)FramebufferSize.X / FramebufferSize.Y : 1.0;

    public double4 EgoToClipDouble(double3 ego)
    {
        double f = Focal;
        return new double4(double3.Dot(ego, _right) * f / Aspect, -double3.Dot(ego, _up) * f, NearPlane,
            double3.Dot(ego, _forward));
    }

    /// <summary>True when the point is in front of the camera and inside the view frustum.</summary>
    public bool IsPointWithinFov(double3 ego)
    {
        var clip = EgoToClipDouble(ego);
        return clip.W > 0 && Math.Abs(clip.X) <= clip.W && Math.Abs(clip.Y) <= clip.W;
    }

    /// <summary>True when the whole sphere lies behind the camera or outside one side plane.</summary>
    public bool IsSphereOutsideFov(double3 center, double radius)
    {
        double x = double3.Dot(center, _right), y = double3.Dot(center, _up), z = double3.Dot(center, _forward);
        if (-z > radius) return true;
        double tanY = 1.0 / Focal, tanX = Aspect * tanY;
        double nx = Math.Sqrt(1 + tanX * tanX), ny = Math.Sqrt(1 + tanY * tanY);
        return (x - z * tanX) / nx > radius || (-x - z * tanX) / nx > radius ||
               (y - z * tanY) / ny > radius || (-y - z * tanY) / ny > radius;
    }

    /// <summary>Framebuffer-local pixels; (NaN, NaN) for a point behind the camera when asked.</summary>
    public float2 EgoToScreen(double3 ego, bool nanWhenBehind = false)
    {
        var clip = EgoToClipDouble(ego);
        if (nanWhenBehind && clip.W <= 0) return new float2(float.NaN, float.NaN);
        return new float2((float)((clip.X / clip.W + 1) * 0.5 * FramebufferSize.X),
            (float)((clip.Y / clip.W + 1) * 0.5 * FramebufferSize.Y));
    }

    /// <summary>The ray through a framebuffer-local pixel (the inverse of <see cref="EgoToScreen"/>).</summary>
    public CameraRay ScreenToEgoRay(float2 local)
    {
        double f = Focal;
        double ndcX = 2.0 * local.X / FramebufferSize.X - 1, ndcY = 2.0 * local.Y / FramebufferSize.Y - 1;
        var direction = _right * (ndcX * Aspect / f) - _up * (ndcY / f) + _forward;
        return new CameraRay(new double3(0, 0, 0), double3.Normalize(direction));
    }
}
