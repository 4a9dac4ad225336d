// Stand-in for the POpusCodec library: an Opus voice encoder and decoder for 16-bit PCM frames.
// The coding itself is done by the Concentus package.
using Concentus;
using Concentus.Enums;
using POpusCodec.Enums;
using System;

namespace POpusCodec.Enums
{
    public enum SamplingRate
    {
        Sampling48000 = 48000
    }

    public enum Channels
    {
        Stereo = 2
    }
}

namespace POpusCodec
{
    public class OpusEncoder
    {
        private readonly IOpusEncoder encoder;
        private readonly int channels;

        public OpusEncoder(SamplingRate samplingRate, Channels channels)
        {
            this.channels = (int)channels;
            encoder = OpusCodecFactory.CreateEncoder((int)samplingRate, this.channels, OpusApplication.OPUS_APPLICATION_VOIP);
        }

        // pcm holds one frame of interleaved samples (2.5, 5, 10, 20, 40 or 60 ms); returns one Opus packet.
        public byte[] Encode(short[] pcm)
        {
            byte[] packet = new byte[4000];
            int length = encoder.Encode(pcm, pcm.Length / channels, packet, packet.Length);
            Array.Resize(ref packet, length);
            return packet;
        }
    }

    public class OpusDecoder
    {
        private readonly IOpusDecoder decoder;
        private readonly int channels;

        public OpusDecoder(SamplingRate samplingRate, Channels channels)
        {
            this.channels = (int)channels;
            decoder = OpusCodecFactory.CreateDecoder((int)samplingRate, this.channels);
        }

        // Returns the interleaved samples of one packet (at most 120 ms).
        public short[] DecodePacket(byte[] packet)
        {
            short[] pcm = new short[5760 * channels];
            int samples = decoder.Decode(packet, pcm, 5760, false);
            Array.Resize(ref pcm, samples * channels);
            return pcm;
        }
    }
}
