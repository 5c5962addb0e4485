using System.Reflection;
using Shared.Client.DeviceClaims.Interfaces;

namespace Security.Tests.Controller;

/// <summary>Any interface: Fetch*(key) returns what Store*(key, value) kept; anything else does nothing.</summary>
public class Fake : DispatchProxy
{
    public Dictionary<string, object?> Stored { get; } = new();

    public List<(string Name, object?[] Args)> Calls { get; } = new();

    public static T Of<T>() where T : class => Create<T, Fake>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var (name, type) = (method!.Name, method.ReturnType);
        Calls.Add((name, args ?? []));
        if (name.StartsWith("Store")) return Stored[name[5..] + ":" + args![0]] = args[1];
        if (name.StartsWith("Fetch") && args!.Length > 0) return Stored.GetValueOrDefault(name[5..] + ":" + args[0]);
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type == typeof(DeviceInfo)) return new DeviceInfo { DeviceId = "device-1", MachineName = "pc", Platform = "linux" };
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
