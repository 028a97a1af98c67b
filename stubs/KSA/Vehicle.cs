// Stand-in for the game's vehicles, parts and part modules, written for this project from the
// mod's call sites. It is not the game's code: a plain power and door simulation.
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA;

/// <summary>Energy in joules.</summary>
public readonly struct Joules(double value)
{
    public double Value { get; } = value;
    public override string ToString() => $"{Value} J";
}

/// <summary>Power in watts.</summary>
public struct Watts(double value)
{
    public double Value = value;
    public static Watts operator +(Watts a, double watts) => new(a.Value + watts);
    /// <summary>The energy this power delivers over <paramref name="seconds"/>.</summary>
    public readonly Joules Integrate(double seconds) => new(Value * seconds);
    public override string ToString() => $"{Value} W";
}

/// <summary>A body a vehicle orbits.</summary>
public interface IParentBody
{
    string Id { get; }
    double MeanRadius { get; }
    double3 GetPositionEcl();
    /// <summary>Rotation from the body's inertial frame (CCI) to its ecliptic-aligned frame (CCE).</summary>
    double3x3 GetCci2Cce();
}

public sealed class Planet(string id, double3 positionEcl, double meanRadius) : IParentBody
{
    public string Id { get; } = id;
    public double MeanRadius { get; set; } = meanRadius;
    public double3 PositionEcl { get; set; } = positionEcl;
    public double3x3 Cci2Cce { get; set; } = double3x3.Identity;
    public double3 GetPositionEcl() => PositionEcl;
    public double3x3 GetCci2Cce() => Cci2Cce;
}

public sealed class Vehicle
{
    public Vehicle(string id, IParentBody parent, double3 positionCci)
    {
        Id = id;
        Parent = parent;
        PositionCci = positionCci;
        Parts = new PartTree(this);
    }

    public string Id { get; }
    public IParentBody Parent { get; set; }
    public double3 PositionCci { get; set; }
    /// <summary>Where the vehicle's nose (and a docked camera) points, in ecliptic axes.</summary>
    public double3 BoresightEcl { get; set; } = new(1, 0, 0);
    public double3 UpEcl { get; set; } = new(0, 0, 1);
    public PartTree Parts { get; }

    public double3 GetPositionCci() => PositionCci;
    public double3 GetPositionEcl() => Parent.GetPositionEcl() + Parent.GetCci2Cce() * PositionCci;

    public Part AddPart(Part part) { Parts.Add(part); return part; }

    /// <summary>Runs every part module's update: power consumers, then door animations.</summary>
    public void Update(double dt)
    {
        foreach (var part in Parts.Parts)
            foreach (var module in part.Modules)
            {
                if (module is PowerConsumer consumer) consumer.UpdateModules(dt);
                else if (module is KeyframeAnimationModule animation) animation.Update(dt);
            }
    }

    public override string ToString() => Id;
}

public sealed class PartTree(Vehicle owningVehicle)
{
    private readonly List<Part> _parts = [];
    public Vehicle OwningVehicle { get; } = owningVehicle;
    public IReadOnlyList<Part> Parts => _parts;

    public void Add(Part part)
    {
        part.Tree?.Remove(part);
        _parts.Add(part);
        part.Tree = this;
    }

    public void Remove(Part part)
    {
        if (_parts.Remove(part)) part.Tree = null;
    }
}

public sealed class PartTemplate(string id)
{
    public string Id { get; } = id;
}

public sealed class Part
{
    private readonly List<Connector> _connectors = [];

    public Part(string templateId)
    {
        Template = new PartTemplate(templateId);
        Modules = new ModuleList(this);
    }

    public PartTemplate? Template { get; }
    public ModuleList Modules { get; }
    public IReadOnlyList<Connector> Connectors => _connectors;
    public PartTree? Tree { get; internal set; }

    public Connector AddConnector(string id)
    {
        var connector = new Connector(this, id);
        _connectors.Add(connector);
        return connector;
    }

    public sealed class Connector(Part part, string id)
    {
        public Part Part { get; } = part;
        public string Id { get; } = id;
        public override string ToString() => Id;
    }
}

public sealed class ModuleList(Part owner) : IEnumerable<ModuleBase>
{
    private readonly List<ModuleBase> _modules = [];

    public T Add<T>(T module) where T : ModuleBase
    {
        module.Parent = owner;
        _modules.Add(module);
        return module;
    }

    public Span<T> Get<T>() where T : ModuleBase => _modules.OfType<T>().ToArray();
    public IEnumerator<ModuleBase> GetEnumerator() => _modules.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ModuleBase
{
    public Part Parent { get; internal set; } = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual SaveDataBase GetSaveData() => new();

    public class SaveDataBase;
}

/// <summary>A switchable load drawing <see cref="Consumed"/> from the vehicle's batteries.</summary>
public sealed class PowerConsumer(Watts consumed) : ModuleBase
{
    /// <summary>The request: true while the consumer is asked to run.</summary>
    public bool LightIsActive;
    /// <summary>The draw while running.</summary>
    public Watts Consumed = consumed;
    private bool _switchedOn;

    /// <summary>Running: requested and supplied by the batteries at the last update.</summary>
    public bool IsSwitchedOn() => _switchedOn;

    // Kept to one read of each field and one Integrate call: the mod's transpiler rewrites them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModules(double dt)
    {
        if (LightIsActive)
        {
            Joules energy = Consumed.Integrate(dt);
            _switchedOn = DrawFromBatteries(energy);
        }
        else
        {
            _switchedOn = false;
        }
    }

    /// <summary>Takes the energy from the owning vehicle's batteries, in part order, if together
    /// they hold enough (and are not empty); otherwise takes nothing.</summary>
    private bool DrawFromBatteries(Joules energy)
    {
        var batteries = new List<Battery>();
        if (Parent?.Tree?.OwningVehicle is { } vehicle)
            foreach (var part in vehicle.Parts.Parts)
                batteries.AddRange(part.Modules.Get<Battery>().ToArray());
        double available = batteries.Sum(b => b.Charge.Value);
        if (available <= 0 || available < energy.Value) return false;
        double remaining = Math.Max(0, energy.Value);
        foreach (var battery in batteries)
        {
            double take = Math.Min(remaining, battery.Charge.Value);
            battery.Charge = new Joules(battery.Charge.Value - take);
            remaining -= take;
        }
        return true;
    }

    /// <summary>Saved as active while requested or running (a patched update can run it unrequested).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override SaveDataBase GetSaveData() => new SaveData { Active = LightIsActive || _switchedOn };

    public sealed class SaveData : SaveDataBase
    {
        public bool Active;
    }
}

public sealed class Battery(Joules capacity, Joules charge) : ModuleBase
{
    public Joules Capacity = capacity;
    public Joules Charge = charge;
}

/// <summary>A keyframed animation (a door): Time runs toward TimeGoal at one second per second.</summary>
public sealed class KeyframeAnimationModule(float duration) : ModuleBase
{
    public float TimeGoal;
    public float Time;
    public SharedData Shared { get; } = new(duration);

    public void Update(double dt)
    {
        float step = (float)dt;
        Time = Time < TimeGoal ? MathF.Min(TimeGoal, Time + step) : MathF.Max(TimeGoal, Time - step);
    }

    public sealed class SharedData(float duration)
    {
        public float Duration { get; } = duration;
    }

    public enum DeploymentState { Retracted, Deploying, Deployed, Retracting }
}
