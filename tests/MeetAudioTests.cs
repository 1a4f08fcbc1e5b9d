using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs bin/meet-audio.exe under mono the way the bridge does: the target pid
// as its argument, PCM read from stdout, stdin closed to stop it.
public class MeetAudioTests
{
    static readonly string Exe = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "../../../../bin/meet-audio.exe"));

    static Process Start(string loopbackSource, params string[] args)
    {
        var info = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (loopbackSource != null) info.Environment["LOOPBACK_SOURCE"] = loopbackSource;
        return Process.Start(info);
    }

    [Fact]
    public void UsageErrorsExitWithTwo()
    {
        foreach (var args in new[] { new string[0], new[] { "abc" }, new[] { "1", "2" } })
        {
            using var helper = Start(null, args);
            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(2, helper.ExitCode);
        }
    }
}
