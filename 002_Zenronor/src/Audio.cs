/*
 * Records from the default input device and plays incoming audio, both in one fixed format of
 * 48000 Hz, 16-bit samples and the configured channel count. StartRecording passes each captured
 * buffer and its valid byte count to the caller's callback, and StopRecording ends and releases
 * that recording. Play keeps a separate buffered output per bufferId, created on its first data,
 * so several streams can play at the same time. StopPlaying stops and disposes every output and
 * starts a new, empty set.
 */
using NAudio.Wave;
using POpusCodec;
using POpusCodec.Enums;
using System;
using System.Collections.Generic;

namespace Zenronor
{
    public class Audio
    {
        // 48kHz supports 2.5, 5, 10, 20, 40 and 60ms of audio data
        public const SamplingRate samplingRate = SamplingRate.Sampling48000;
        // stereo audio allows for greater sound quality, but requires more outgoing bandwidth
        public const Channels channels = Channels.Stereo;
        // this object is only used for specifying the recording / playback data format
        static WaveFormat waveFormat = new WaveFormat((int)samplingRate, 16, (int)channels);

        public delegate void OnReceive(byte[] buffer, int length);
        public void StartRecording(OnReceive onReceive)
        {
            // In stereo at 16 bits, 50 ms at 48000 Hz is 2400 frames × 4 bytes = 9600 bytes per
            // full buffer.
            waveIn = new WaveInEvent
            {
                BufferMilliseconds = 50,
                WaveFormat = waveFormat
            };
            waveIn.DataAvailable += (sender, e) =>
            {
                // BytesRecorded is passed because the buffer can be longer than the data it holds.
                onReceive(e.Buffer, e.BytesRecorded);
            };
            waveIn.StartRecording();
        }
        public void StopRecording()
        {
            // StartRecording must have been called first, since waveIn is null otherwise.
            waveIn.StopRecording();
            waveIn.Dispose();
            waveIn = null;
        }
        WaveInEvent waveIn;
        Dictionary<int, (BufferedWaveProvider provider, WaveOut waveOut)> players = new Dictionary<int, (BufferedWaveProvider, WaveOut)>();
        public void Play(int bufferId, byte[] data)
        {
            if (!players.TryGetValue(bufferId, out var val))
            {
                var provider = new BufferedWaveProvider(waveFormat);
                // Uses a function callback instead of a window message callback.
                var waveOut = new WaveOut(WaveCallbackInfo.FunctionCallback());
                waveOut.Init(provider);
                waveOut.Play();
                val = (provider, waveOut);
                players[bufferId] = val;
            }
            // The whole array is queued, so data must already be raw samples in waveFormat.
            val.provider.AddSamples(data, 0, data.Length);
        }
        public void StopPlaying()
        {
            foreach(var player in players.Values)
            {
                player.waveOut.Stop();
                player.waveOut.Dispose();
            }
            // A new dictionary replaces the old one, so the next Play for any id creates a fresh
            // player.
            players = new Dictionary<int, (BufferedWaveProvider provider, WaveOut waveOut)>();
        }
    }
}
