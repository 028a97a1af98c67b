// Stand-in for the mod loader, written for this project: its attributes, as the mod uses them, and
// a small loader that finds the [StarMapMod] class of an assembly and calls its marked methods.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace StarMap.API;

[AttributeUsage(AttributeTargets.Class)] public sealed class StarMapModAttribute : Attribute;
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAllModsLoadedAttribute : Attribute;
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapBeforeGuiAttribute : Attribute;
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAfterGuiAttribute : Attribute;
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapUnloadAttribute : Attribute;

/// <summary>A mod created by <see cref="ModLoader"/>: its entry object and its marked methods.</summary>
public sealed class LoadedMod
{
    internal LoadedMod(Type type, object? instance) { ModType = type; Instance = instance; }
    public Type ModType { get; }
    /// <summary>The created entry object; null for a static class.</summary>
    public object? Instance { get; }
    public bool Unloaded { get; private set; }

    public void AllModsLoaded() => Invoke<StarMapAllModsLoadedAttribute>();
    public void BeforeGui() => Invoke<StarMapBeforeGuiAttribute>();
    public void AfterGui() => Invoke<StarMapAfterGuiAttribute>();
    public void Unload()
    {
        if (Unloaded) return;
        Unloaded = true;
        Invoke<StarMapUnloadAttribute>();
    }

    /// <summary>Calls every parameterless method (instance or static) marked with the attribute.</summary>
    private void Invoke<TAttribute>() where TAttribute : Attribute
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        foreach (var method in ModType.GetMethods(flags))
        {
            if (method.GetCustomAttribute<TAttribute>() is null || method.GetParameters().Length != 0) continue;
            try { method.Invoke(method.IsStatic ? null : Instance, null); }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}

public static class ModLoader
{
    /// <summary>Finds the assembly's [StarMapMod] class and creates it (nothing is called yet).</summary>
    public static LoadedMod Load(Assembly assembly)
    {
        var type = assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<StarMapModAttribute>() is not null)
                   ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no [StarMapMod] class.");
        var instance = type.IsAbstract && type.IsSealed ? null : Activator.CreateInstance(type, nonPublic: true);
        return new LoadedMod(type, instance);
    }

    /// <summary>Loads the assembly file with Assembly.LoadFrom and then as <see cref="Load(Assembly)"/>.</summary>
    public static LoadedMod LoadFrom(string path) => Load(Assembly.LoadFrom(Path.GetFullPath(path)));
}
