/*
 * Builds the SoftHSM token store once for all tests in the SoftHSM collection. The constructor
 * runs make-tokens.sh from the test output folder into a new temp folder, fails if the script
 * exits non-zero, and points SOFTHSM2_CONF at the config it wrote. Dispose deletes the folder.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeRel.Tests;

/// <summary>
/// Two SoftHSM2 tokens made by make-tokens.sh in a temp folder, PIN 1234.
/// </summary>
public sealed class SoftHsm : IDisposable
{
    public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    public const string Pin = "1234";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "welmerel-" + Guid.NewGuid().ToString("N"));

    public SoftHsm()
    {
        using var script = Process.Start(new ProcessStartInfo("sh", $"make-tokens.sh \"{Folder}\"")
        {
            UseShellExecute = false,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        })!;
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
        // Set only after the script succeeds, so no driver load can see a config that does not
        // exist yet.
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Folder, "softhsm2.conf"));
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

[CollectionDefinition("SoftHSM")]
public class SoftHsmCollection : ICollectionFixture<SoftHsm>
{
}
