using System;
using System.IO;
using System.Reflection;
using Xunit;

// Every test that reads LocalApplicationData points $XDG_DATA_HOME at a folder of its own, and the
// variable is one for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSupport
{
    internal static string UseNewDataFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "EurekaSearchTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    internal static object Field(object owner, string name)
    {
        return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static object Call(Type type, object owner, string name, params object[] arguments)
    {
        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        try
        {
            return type.GetMethod(name, flags).Invoke(owner, arguments);
        }
        catch (TargetInvocationException error)
        {
            throw error.InnerException;
        }
    }
}
