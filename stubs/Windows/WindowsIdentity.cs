// Stand-in for the Windows user identity, which this machine lacks: the current user's name stands
// for the SID.
namespace System.Security.Principal;

internal sealed record SecurityIdentifier(string Value);

internal sealed class WindowsIdentity
{
    public SecurityIdentifier? User { get; } = new(Environment.UserName);

    public static WindowsIdentity GetCurrent() => new();
}
