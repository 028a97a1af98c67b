using KSA;

namespace OhMyStars;

internal static partial class TelescopeView
{
    /// <summary>
    /// A telescope part without a door animation counts as open, so its viewport is claimed at once.
    /// </summary>
    private static KeyframeAnimationModule.DeploymentState DoorState
    {
        get
        {
            if (_doorAnimation is null)
                return KeyframeAnimationModule.DeploymentState.Deployed;
            float time = _doorAnimation.Time;
            float goal = _doorAnimation.TimeGoal;
            if (time < goal)
                return KeyframeAnimationModule.DeploymentState.Deploying;
            if (time > goal)
                return KeyframeAnimationModule.DeploymentState.Retracting;
            return time >= _doorAnimation.Shared.Duration
                ? KeyframeAnimationModule.DeploymentState.Deployed
                : KeyframeAnimationModule.DeploymentState.Retracted;
        }
    }

    // Battery charge and capacity summed over the vehicle (joules), and the telescope consumer's
    // draw (watts) including the stabilizer; false without a vehicle, consumer or battery.
    private static bool TryGetElectrical(out double charge, out double capacity, out double draw)
    {
        charge = capacity = draw = 0;
        if (_vehicle is null || _consumer is null)
            return false;

        bool hasBattery = false;
        foreach (Part part in _vehicle.Parts.Parts)
        {
            foreach (Battery battery in part.Modules.Get<Battery>())
            {
                charge += battery.Charge.Value;
                capacity += battery.Capacity.Value;
                hasBattery = true;
            }
        }

        draw = ConsumerDraw(_consumer).Value;
        return hasBattery;
    }
}
