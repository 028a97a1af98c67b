using Brutal.Numerics;
using KSA;

namespace OhMyStars;

/// <summary>
/// Central place where we convert Vehicle -> EGO before calling Camera.EgoToOverlay.
/// </summary>
public static class EgoTransform
{
    /// <summary>
    /// Convert a vehicle (CCI position) to EGO space (meters) for Camera projection.
    /// </summary>
    public static bool TryVehicleToEgo(Vehicle vehicle, Camera camera, IParentBody parentBody, out double3 ego)
    {
        // ego has to be assigned before the early returns. It stays at the origin whenever the
        // method returns false.
        ego = new double3(0, 0, 0);

        // Any null argument returns false without projecting.
        if (vehicle is null) return false;
        
        if (camera is null) return false;
        
        if (parentBody is null) return false;
        

        // 1) Vehicle position in CCI
        var posCci = vehicle.GetPositionCci();

        // 2) CCI -> CCE (parent-centered)
        var posCce = parentBody.GetCci2Cce() * posCci;

        // 3) CCE -> ECL (solar-system barycentric)
        var posEcl = parentBody.GetPositionEcl() + posCce;

        // 4) ECL -> EGO
        ego = camera.EclToEgo(posEcl);

        return true;
    }
}
