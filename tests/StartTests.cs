/*
 * Starts the built WelmeRel.exe under mono in a new temp folder, with the SoftHSM driver as its
 * argument. It then polls the WelmeRel.log written there until the driver-loaded line appears, for
 * up to 100 tries of 200 ms, about 20 seconds.
 */
using System.Diagnostics;
using Xunit;

namespace WelmeRel.Tests;

[Collection("SoftHSM")]
public class StartTests
{
    [Fact]
    public void StartLoadsTheDriversAndLogsToWelmeRelLog()
    {
        var folder = Path.Combine(Path.GetTempPath(), "welmerel-start-" + Guid.NewGuid().ToString("N"));
        var log = Path.Combine(folder, "WelmeRel.log");
        var loaded = "PKCS#11 modül aktif: " + SoftHsm.Module;
        Directory.CreateDirectory(folder);
        using var app = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelmeRel.exe")}\" {SoftHsm.Module}")
        {
            UseShellExecute = false,
            WorkingDirectory = folder
        })!;
        try
        {
            // The PIN prompt then waits, so the log is read while the program runs.
            var text = string.Empty;
            for (var i = 0; i < 100 && !text.Contains(loaded); i++)
            {
                Thread.Sleep(200);
                // FileShare.ReadWrite lets the log be read while the program's logger holds it,
                // and OpenOrCreate avoids failing before the file exists.
                using var reader = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite));
                text = reader.ReadToEnd();
            }
            Assert.Contains(loaded, text);
        }
        finally
        {
            // An early exit must leave the assertion's message, not Kill's.
            if (!app.HasExited) app.Kill();
            // Runs after any kill, so the program no longer holds the log being deleted.
            Directory.Delete(folder, true);
        }
    }
}
