using System.Diagnostics;
using System.IO;
using Xunit;

public class AudiocapTests
{
    // Runs the built program as its users do and returns its exit code, stdout bytes and stderr.
    static (int Code, byte[] Out, string Err) Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "audiocap.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.WaitForExit();
        return (p.ExitCode, output.ToArray(), err.Result);
    }

    [Theory]
    [InlineData()]
    [InlineData("--record")]
    public void OtherArgumentsPrintUsageAndExitWith2(params string[] args)
    {
        var (code, output, err) = Run(args);
        Assert.Equal(2, code);
        Assert.Empty(output);
        Assert.Contains("usage:", err);
        Assert.Contains("--stream", err);
    }
}
