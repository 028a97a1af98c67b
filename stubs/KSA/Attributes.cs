// Stand-in for the engine's access-control analyzer attributes, written for this project from the
// mod's call sites. It only marks code; nothing reads it here.
namespace Brutal.Dev.StrictAccessControl.Attributes;

/// <summary>Declares that the marked type may use otherwise inaccessible members of the given types.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method, AllowMultiple = true)]
public sealed class AllowedAccessToInaccessibleMembersAttribute(params Type[] types) : Attribute
{
    public Type[] Types { get; } = types;
}
