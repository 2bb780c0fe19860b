// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture on machines without Windows' WASAPI: the
// "default output device" plays the WAV file named by AUDIOCAP_LOOPBACK_WAV, handing its data on
// in blocks of about 10 ms at about real time, then stops at the file's end or on StopRecording.
using System;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiLoopbackCapture : IDisposable
    {
        private readonly WaveFileReader _reader;
        private Thread _thread;
        private volatile bool _stopRequested;

        public WasapiLoopbackCapture()
        {
            var path = Environment.GetEnvironmentVariable("AUDIOCAP_LOOPBACK_WAV");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("no output device (AUDIOCAP_LOOPBACK_WAV is not set)");
            _reader = new WaveFileReader(path);
        }

        public WaveFormat WaveFormat => _reader.WaveFormat;

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            _thread = new Thread(Play) { IsBackground = true };
            _thread.Start();
        }

        public void StopRecording() => _stopRequested = true;

        private void Play()
        {
            var format = _reader.WaveFormat;
            var block = new byte[Math.Max(1, format.SampleRate / 100) * format.BlockAlign];
            int read;
            while (!_stopRequested && (read = _reader.Read(block, 0, block.Length)) > 0)
            {
                DataAvailable?.Invoke(this, new WaveInEventArgs(block, read));
                Thread.Sleep(10);
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            StopRecording();
            _thread?.Join();
            _reader.Dispose();
        }
    }
}
