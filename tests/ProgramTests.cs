/*
 * Runs Program's private bundle and resource methods by reflection. The tests check the folder
 * name, the unpacked contents, the rewrite behaviour and the error message for a missing resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public sealed class ProgramTests
{
    private static byte[] Resource(string name)
    {
        return (byte[])TestSupport.Call(typeof(Program), null, "ReadResource", name);
    }

    [Fact]
    public void PrepareBundleUnpacksIntoTheHashFolderAndRewritesOnlyChangedFiles()
    {
        string root = TestSupport.UseNewDataFolder();
        string path = (string)TestSupport.Call(typeof(Program), null, "PrepareBundle");

        byte[] viewer = Resource("Eureka.Original.exe");
        // The folder name is "bundle-" followed by the first 8 bytes of the executable resource's
        // SHA-256, written as 16 uppercase hex digits.
        string digits = string.Concat(SHA256.Create().ComputeHash(viewer).Take(8).Select(b => b.ToString("X2")));
        string folder = Path.Combine(root, "EurekaSearch", "bundle-" + digits);
        Assert.Equal(Path.Combine(folder, "Эврика.exe"), path);
        Assert.Equal(viewer, File.ReadAllBytes(path));
        Assert.Equal(Resource("Eureka.Russian.ini"), File.ReadAllBytes(Path.Combine(folder, "Russian.ini")));
        Assert.Equal(Resource("Eureka.English.ini"), File.ReadAllBytes(Path.Combine(folder, "English.ini")));

        // The executable's write time is set to a fixed past value and one ini is altered, so the
        // second run must restore the ini and leave the unchanged executable untouched.
        DateTime written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, written);
        File.WriteAllText(Path.Combine(folder, "Russian.ini"), "changed");
        TestSupport.Call(typeof(Program), null, "PrepareBundle");
        Assert.Equal(Resource("Eureka.Russian.ini"), File.ReadAllBytes(Path.Combine(folder, "Russian.ini")));
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
    }

    [Fact]
    public void AMissingResourceNamesItself()
    {
        // Call unwraps TargetInvocationException, so Assert.Throws sees the method's own exception
        // type.
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(
            () => TestSupport.Call(typeof(Program), null, "ReadResource", "Eureka.Missing.exe"));
        Assert.Equal("В сборке отсутствует компонент Eureka.Missing.exe", error.Message);
    }
}
