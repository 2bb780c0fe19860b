/*
 * Captures the default output device through WASAPI loopback and writes 16 kHz mono little-endian
 * Int16 PCM to stdout. The capture callback pushes raw bytes into a buffered provider. The main
 * thread pulls float samples through a channel downmix and, if needed, a resampler, then converts
 * them to bytes. A shared stop event ends the pull loop; Ctrl+C, stdin end or close, or the
 * capture stopping can set it. After the loop, recording stops and leftover samples are drained
 * before exit.
 */
using System;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// Captures the default output device (loopback) and streams Int16 mono 16 kHz PCM to
/// stdout. Resamples via WDL's sinc-interpolation resampler. All human-readable logs go to stderr.
/// Ctrl+C or stdin EOF cleanly stops the stream.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // Any other invocation prints usage to stderr and returns 2, leaving stdout without text.
        if (args.Length < 1 || args[0] != "--stream")
        {
            Console.Error.WriteLine(
                "usage:\r\n" +
                "  audiocap.exe --stream    # stream Int16 mono 16kHz PCM to stdout until EOF/Ctrl+C\r\n" +
                "\r\n" +
                "Captures system audio output (default render device) via WASAPI loopback.");
            return 2;
        }

        return RunStreamMode();
    }

    static int RunStreamMode()
    {
        var stop = new ManualResetEventSlim(false);
        WasapiLoopbackCapture capture;
        try
        {
            capture = new WasapiLoopbackCapture();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: failed to open loopback device: " + ex.Message);
            return 1;
        }

        var inFormat = capture.WaveFormat;
        Console.Error.WriteLine(
            $"audiocap: loopback {inFormat.SampleRate}Hz {inFormat.Channels}ch {inFormat.BitsPerSample}bit " +
            $"({inFormat.Encoding}) -> 16000Hz mono Int16");

        // Decouples the capture thread from the read loop. With ReadFully false, Read returns only
        // queued data, possibly zero, instead of padding with silence. Data beyond the 10 second
        // capacity is discarded rather than raising an error.
        var buffered = new BufferedWaveProvider(inFormat)
        {
            ReadFully = false,
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(10),
        };
        capture.DataAvailable += (_, a) =>
        {
            if (a.BytesRecorded <= 0) return;
            buffered.AddSamples(a.Buffer, 0, a.BytesRecorded);
        };
        capture.RecordingStopped += (_, a) =>
        {
            if (a.Exception != null)
            {
                Console.Error.WriteLine("audiocap: recording stopped: " + a.Exception.Message);
            }
            stop.Set();
        };

        ISampleProvider raw = buffered.ToSampleProvider();
        ISampleProvider mono = new MonoDownmixSampleProvider(raw);
        // Resampling is skipped when the device already runs at 16000 Hz.
        ISampleProvider transform = mono.WaveFormat.SampleRate != 16000
            ? new WdlResamplingSampleProvider(mono, 16000)
            : mono;

        var stdout = Console.OpenStandardOutput();
        // 1600 samples is 100 ms of 16 kHz mono, and pcmBuf holds 2 bytes per sample (3200 bytes).
        var floatBuf = new float[1600];
        var pcmBuf = new byte[floatBuf.Length * 2];

        // Background thread: detect EOF on stdin to stop too.
        var watcher = new Thread(() =>
        {
            try
            {
                var stdin = Console.OpenStandardInput();
                var scratch = new byte[256];
                while (stdin.Read(scratch, 0, scratch.Length) > 0) { /* discard */ }
            }
            catch { /* ignore */ }
            stop.Set();
        })
        { IsBackground = true };
        watcher.Start();

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination keeps the process alive, so the loop exits
            // normally and the drain below still runs.
            e.Cancel = true;
            stop.Set();
        };

        try
        {
            capture.StartRecording();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: failed to start capture: " + ex.Message);
            return 1;
        }

        while (!stop.IsSet)
        {
            int readSamples = transform.Read(floatBuf, 0, floatBuf.Length);
            if (readSamples <= 0)
            {
                // Brief sleep when nothing is buffered keeps the loop from busy-spinning.
                Thread.Sleep(10);
                continue;
            }
            WritePcmInt16(stdout, floatBuf, readSamples, pcmBuf);
        }

        try
        {
            capture.StopRecording();
            // flush wasapi + resampler leftovers
            int left;
            // Reads until the buffer and resampler yield nothing, so queued audio is written
            // before exit.
            while ((left = transform.Read(floatBuf, 0, floatBuf.Length)) > 0)
            {
                WritePcmInt16(stdout, floatBuf, left, pcmBuf);
            }
            stdout.Flush();
        }
        catch { /* ignore */ }

        capture.Dispose();
        return 0;
    }

    static void WritePcmInt16(Stream outStream, float[] samples, int count, byte[] scratch)
    {
        for (int i = 0; i < count; i++)
        {
            float s = samples[i];
            if (s > 1f) s = 1f;
            else if (s < -1f) s = -1f;
            // Clamping first keeps the cast in range. For example, 0.5 becomes 16383 after
            // truncation, and -1 becomes -32767, so -32768 is never produced.
            short v = (short)(s * 32767f);
            // Low byte first gives little-endian order; -32767 (0x8001) is written as 0x01 then
            // 0x80.
            scratch[i * 2] = (byte)(v & 0xFF);
            scratch[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        outStream.Write(scratch, 0, count * 2);
    }
}

/// <summary>
/// Averages each interleaved frame of the source into one sample and reports a mono float format at
/// the source's sample rate.
/// </summary>
internal sealed class MonoDownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private float[] _buf = Array.Empty<float>();

    public MonoDownmixSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // Mono sources pass through with no copy or averaging.
        if (_channels == 1)
            return _source.Read(buffer, offset, count);

        // Requests count whole frames. For stereo, count 1600 asks for 3200 samples. If 3001 come
        // back, integer division gives 1500 outputs and the trailing partial frame is dropped.
        int srcSamples = count * _channels;
        // The scratch buffer only grows and is reused across reads.
        if (_buf.Length < srcSamples)
            _buf = new float[srcSamples];

        int read = _source.Read(_buf, 0, srcSamples) / _channels;
        for (int i = 0; i < read; i++)
        {
            float sum = 0;
            int b = i * _channels;
            for (int c = 0; c < _channels; c++) sum += _buf[b + c];
            buffer[offset + i] = sum / _channels;
        }
        return read;
    }
}
