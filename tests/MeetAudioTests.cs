/*
 * Tests run the meet-audio helper as a child mono process. They check exit code 2 for bad
 * arguments, exit code 3 for a pid that has already exited, and a byte-exact PCM copy of the file
 * named by LOOPBACK_SOURCE. They also check that the helper stops when stdin closes or the target
 * exits. Start redirects all three standard streams, and each test bounds its waits with timeouts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// Runs bin/meet-audio.exe under mono the way the bridge does: the target pid
// as its argument, PCM read from stdout, stdin closed to stop it.
public class MeetAudioTests
{
    /// <summary>
    /// Four levels up from the test output directory, relative to AppContext.BaseDirectory.
    /// </summary>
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
        // When null, the child keeps whatever environment it inherits.
        if (loopbackSource != null) info.Environment["LOOPBACK_SOURCE"] = loopbackSource;
        return Process.Start(info);
    }

    [Fact]
    public void UsageErrorsExitWithTwo()
    {
        // No argument, a non-numeric argument and two arguments are each a usage error.
        foreach (var args in new[] { new string[0], new[] { "abc" }, new[] { "1", "2" } })
        {
            using var helper = Start(null, args);
            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(2, helper.ExitCode);
        }
    }

    [Fact]
    public async Task CapturesTheTargetTreeUntilStdinCloses()
    {
        // Two packets of ramp, two silent packets, then ramp that ends in a short packet.
        var pcm = new byte[(960 + 960 + 1100) * 4];
        // Two bytes per sample and four per frame, so 6040 samples. Samples 0–1919 and 3840–6039
        // get i%1000+1, which is 1..1000 and never zero, so they differ from the silent block
        // between them.
        for (int i = 0; i < pcm.Length / 2; i++)
        {
            if (i < 960 * 2 || i >= 1920 * 2) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(i % 1000 + 1));
        }
        string source = Path.GetTempFileName();
        File.WriteAllBytes(source, pcm);
        using var target = Process.Start("sleep", "30");
        using var helper = Start(source, target.Id.ToString());

        var got = new byte[pcm.Length];
        var stdout = helper.StandardOutput.BaseStream;
        // Fails after 10 seconds if fewer than pcm.Length bytes arrive.
        await stdout.ReadExactlyAsync(got).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        helper.StandardInput.Close();
        Assert.True(helper.WaitForExit(5000)); // long before the target exits
        target.Kill();
        File.Delete(source);

        Assert.Equal(0, helper.ExitCode);
        Assert.Equal(pcm, got);
        // The helper must not write past the source data.
        Assert.Equal(-1, stdout.ReadByte());
    }

    [Fact]
    public void StopsWhenTheTargetExits()
    {
        using var target = Process.Start("sleep", "1");
        using var helper = Start(null, target.Id.ToString());
        Assert.True(helper.WaitForExit(10000)); // stdin stays open
        Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void FailedActivationExitsWithThreeAndNoAudio()
    {
        // "true" exits at once, so its pid no longer names a live process.
        using var gone = Process.Start("true");
        gone.WaitForExit();
        using var helper = Start(null, gone.Id.ToString());
        string stdout = helper.StandardOutput.ReadToEnd();
        Assert.StartsWith("activate: ", helper.StandardError.ReadToEnd());
        Assert.True(helper.WaitForExit(10000));
        Assert.Equal(3, helper.ExitCode);
        Assert.Empty(stdout);
    }
}
