using System.Diagnostics;
using Xunit;

namespace WelmeRel.Tests;

[Collection("SoftHSM")]
public class StartTests
{
    [Fact]
    public void StartLoadsTheDriversAndLogsToWelmeRelLog()
    {
        var log = Path.Combine(Path.GetTempPath(), "welmerel-start-" + Guid.NewGuid().ToString("N"), "WelmeRel.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        using var app = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelmeRel.exe")}\" {SoftHsm.Module}")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(log)
        })!;
        try
        {
            // The PIN prompt then waits, so the log is read while the program runs.
            var text = string.Empty;
            for (var i = 0; i < 100 && !text.Contains("PKCS#11 modül aktif: " + SoftHsm.Module); i++)
            {
                Thread.Sleep(200);
                using var reader = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite));
                text = reader.ReadToEnd();
            }
            Assert.Contains("PKCS#11 modül aktif: " + SoftHsm.Module, text);
        }
        finally
        {
            app.Kill();
            Directory.Delete(Path.GetDirectoryName(log)!, true);
        }
    }
}
