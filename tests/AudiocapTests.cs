using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using Xunit;

public class AudiocapTests
{
    // Runs the built program as its users do, with the stand-in device playing wav, and returns its
    // exit code, stdout as Int16 samples, stderr and run time. Stdin stays open unless closeStdin,
    // which closes it once output has started.
    static (int Code, short[] Pcm, string Err, TimeSpan Time) Run(string wav, bool closeStdin, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "audiocap.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["AUDIOCAP_LOOPBACK_WAV"] = wav;
        var clock = Stopwatch.StartNew();
        using var p = Process.Start(info)!;
        // Stderr is drained asynchronously while stdout is read, so the child cannot block on a
        // full pipe.
        var err = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        var buf = new byte[4096];
        int n;
        while ((n = p.StandardOutput.BaseStream.Read(buf, 0, buf.Length)) > 0)
        {
            output.Write(buf, 0, n);
            // Stdin is closed only after output has appeared, so the program is already capturing
            // when it sees end of input.
            if (closeStdin) p.StandardInput.Close();
        }
        p.WaitForExit();
        var bytes = output.ToArray();
        // An odd trailing byte is dropped; for example, 9 bytes give 4 samples.
        var pcm = new short[bytes.Length / 2];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * 2));
        return (p.ExitCode, pcm, err.Result, clock.Elapsed);
    }

    // Writes a 32-bit float WAV of the given frames into the test's output folder.
    static string Wav(string name, int rate, int channels, int frames, Func<int, int, float> sample)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name + ".wav");
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++) writer.WriteSample(sample(i, c));
        return path;
    }

    [Theory]
    [InlineData()]
    [InlineData("--record")]
    public void OtherArgumentsPrintUsageAndExitWith2(params string[] args)
    {
        var (code, pcm, err, _) = Run(null, false, args);
        Assert.Equal(2, code);
        Assert.Empty(pcm);
        Assert.Contains("usage:", err);
        Assert.Contains("--stream", err);
    }

    static float Left(double t) => 0.5f + 0.05f * (float)Math.Sin(2 * Math.PI * 200 * t);

    [Fact]
    public void StreamDownmixesAndResamplesTo16kHzUntilTheRecordingStops()
    {
        // One second of 48 kHz stereo: the left channel is a 200 Hz sine around 0.5 and the right
        // is a constant 0.1.
        var wav = Wav("stereo48k", 48000, 2, 48000, (i, c) => c == 0 ? Left(i / 48000.0) : 0.1f);
        var (code, pcm, _, _) = Run(wav, false, "--stream");
        Assert.Equal(0, code);
        // One second at 16 kHz is 16000 samples.
        Assert.InRange(pcm.Length, 15800, 16200);
        // The tolerance covers the resampler's delay of about one sample on the sine.
        for (int k = 7000; k < 9000; k++)
        {
            // At a zero crossing of the sine this is (0.5 + 0.1) / 2 * 32767, about 9830.
            float expected = (Left(k / 16000.0) + 0.1f) / 2 * 32767;
            Assert.InRange(pcm[k], expected - 200, expected + 200);
        }
    }

    [Fact]
    public void MonoAt16kHzPassesThroughAndIsClamped()
    {
        float[] input = { 0.5f, -1f, 2f, -2f, 0.25f };
        // Values are scaled by 32767, truncated and clamped to ±1: 0.5 gives 16383.5, stored as
        // 16383, and 2 gives 32767.
        short[] expected = { 16383, -32767, 32767, -32767, 8191 };
        var (code, pcm, _, _) = Run(Wav("mono16k", 16000, 1, 8000, (i, _) => input[i % 5]), false, "--stream");
        Assert.Equal(0, code);
        Assert.Equal(8000, pcm.Length);
        for (int i = 0; i < pcm.Length; i++) Assert.Equal(expected[i % 5], pcm[i]);
    }

    [Fact]
    public void StdinEofEndsTheStreamWithWhatWasCaptured()
    {
        // The file lasts 60 seconds at about real time, so finishing within 30 seconds shows that
        // closing stdin ended the run.
        var (code, pcm, _, time) = Run(Wav("long", 16000, 1, 60 * 16000, (_, _) => 0.25f), true, "--stream");
        Assert.Equal(0, code);
        Assert.True(time < TimeSpan.FromSeconds(30), $"took {time}");
        Assert.NotEmpty(pcm);
        // 0.25 * 32767 is 8191.75, truncated to 8191.
        Assert.All(pcm, s => Assert.Equal(8191, s));
    }

    [Fact]
    public void ADeviceThatCannotBeOpenedExitsWith1()
    {
        var (code, pcm, err, _) = Run(Path.Combine(AppContext.BaseDirectory, "missing.wav"), false, "--stream");
        Assert.Equal(1, code);
        Assert.Empty(pcm);
        Assert.Contains("error: failed to open loopback device: ", err);
    }
}
