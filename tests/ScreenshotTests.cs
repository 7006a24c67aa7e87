/*
 * Runs the example program as a separate dotnet process in screenshot mode. It checks that the
 * program exits with 0 within two minutes after writing six named PNG captures to a fresh
 * temporary folder, which is then deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SpawnPanel.Tests;

[Collection("plug-in")]
public class ScreenshotTests
{
    [Fact]
    public void Screenshots_TheExampleWritesTheSixCapturesAndQuits()
    {
        string dir = Path.Combine(Path.GetTempPath(), "spawnpanel-shots-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add("--spawnpanel-screenshot");
        start.ArgumentList.Add(dir);
        try
        {
            using Process example = Process.Start(start);
            // Output is redirected, so it is read to the end before waiting, otherwise a full pipe
            // could block the child until the wait times out.
            example.StandardOutput.ReadToEnd();
            Assert.True(example.WaitForExit(120_000));
            Assert.Equal(0, example.ExitCode);
            foreach (string shot in new[] { "bouton_deplie", "bouton_replie", "monstres_global", "monstres_planete", "planetes", "interieurs_planete" })
                Assert.True(File.Exists(Path.Combine(dir, shot + ".png")), shot);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
