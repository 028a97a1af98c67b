// Stand-in for the game's viewports, written for this project from the mod's call sites. It is not
// the game's code: one secondary viewport that one owner at a time can claim.
using Brutal.Numerics;

namespace KSA;

/// <summary>An identity key for claiming a viewport.</summary>
public interface IViewportOwner;

public interface IViewport
{
    void RequestResize(int2 size);
}

public enum CameraMode { CameraController, Free, Fixed }

/// <summary>The camera controller of a viewport; docked to a connector, its camera looks along the
/// connector's vehicle's boresight.</summary>
public sealed class FixedCameraController(Camera camera)
{
    public Part.Connector? DockingConnector { get; set; }
    public Camera Camera { get; } = camera;
}

public interface IGameViewport
{
    bool Visible { get; }
    string Name { get; }
    /// <summary>Top-left corner on the screen, pixels.</summary>
    float2 Position { get; }
    int2 Size { get; }
    FixedCameraController FixedController { get; }
    void SetVisible(bool visible);
    void SetResizeAllowed(bool allowed);
    void SetCameraMode(CameraMode mode);
    void SetName(string name);
    Camera GetCamera();
}

public sealed class SecondaryViewport : IGameViewport, IViewport
{
    private readonly Camera _camera;

    public SecondaryViewport()
    {
        _camera = new Camera(Size);
        FixedController = new FixedCameraController(_camera);
    }

    public bool Visible { get; private set; }
    public bool ResizeAllowed { get; private set; }
    public CameraMode CameraMode { get; private set; } = CameraMode.Free;
    public string Name { get; private set; } = "Viewport 2";
    public float2 Position { get; set; } = new(1300, 80);
    public int2 Size { get; private set; } = new(400, 300);
    public FixedCameraController FixedController { get; }

    public void SetVisible(bool visible) => Visible = visible;
    public void SetResizeAllowed(bool allowed) => ResizeAllowed = allowed;
    public void SetCameraMode(CameraMode mode) => CameraMode = mode;
    public void SetName(string name) => Name = name;
    public Camera GetCamera() => _camera;

    public void RequestResize(int2 size)
    {
        Size = new int2(Math.Max(1, size.X), Math.Max(1, size.Y));
        _camera.FramebufferSize = Size;
    }

    /// <summary>The user closes the viewport window.</summary>
    public void Close() => SetVisible(false);

    /// <summary>Docked: at the connector's vehicle, looking along its boresight; else following.</summary>
    public void UpdateCamera()
    {
        _camera.FramebufferSize = Size;
        if (FixedController.DockingConnector?.Part.Tree?.OwningVehicle is { } vehicle)
        {
            _camera.PositionEcl = vehicle.GetPositionEcl();
            _camera.LookAt(vehicle.BoresightEcl, vehicle.UpEcl);
        }
        else _camera.UpdateFollow();
    }
}

public static class ViewportRegistry
{
    public static SecondaryViewport Secondary { get; private set; } = new();
    public static IViewportOwner? SecondaryOwner { get; private set; }

    /// <summary>Claims the secondary viewport; fails while another owner holds it.</summary>
    public static bool TryClaimSecondaryViewport(IViewportOwner owner, out IGameViewport? viewport)
    {
        viewport = null;
        if (SecondaryOwner is not null && !ReferenceEquals(SecondaryOwner, owner)) return false;
        SecondaryOwner = owner;
        viewport = Secondary;
        return true;
    }

    public static bool TryGetOwned(IViewportOwner owner, out IGameViewport? viewport)
    {
        viewport = ReferenceEquals(SecondaryOwner, owner) ? Secondary : null;
        return viewport is not null;
    }

    /// <summary>Gives the viewport back (hidden); does nothing for another owner.</summary>
    public static void ReleaseSecondaryViewport(IViewportOwner owner)
    {
        if (!ReferenceEquals(SecondaryOwner, owner)) return;
        SecondaryOwner = null;
        Secondary.SetVisible(false);
    }

    /// <summary>The user closes the secondary viewport's window (it stays claimed).</summary>
    public static void CloseSecondaryViewport() => Secondary.Close();

    public static void UpdateCameras() => Secondary.UpdateCamera();

    public static void Reset()
    {
        Secondary = new SecondaryViewport();
        SecondaryOwner = null;
    }
}
