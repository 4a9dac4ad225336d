using POpusCodec;
using Sodium;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Zenronor
{
    /// <summary>
    /// A running voice call. Every datagram to and from the call server is the call Header
    /// followed by one Opus frame, encrypted with the call's one-time key and nonce.
    /// </summary>
    public class Call
    {
        // 20 ms of 48 kHz stereo 16-bit audio: 48000 × 0.02 × 2 channels × 2 bytes.
        const int frameBytes = 3840;
        // A sender heard within this time counts as talking.
        static readonly TimeSpan talkingTime = TimeSpan.FromMilliseconds(300);

        public class Participant
        {
            public User user;
            public bool Talking { get; set; }
        }

        public Message Message { get; }
        public Messagedata.CallInfo Info => (Messagedata.CallInfo)Message.Metadata;

        /// <summary>
        /// Outside StartTransmission, only frames louder than this (see CalculateDecibelRootMeanSquare)
        /// are sent; null turns voice activation off.
        /// </summary>
        public double? VoiceActivationThreshold
        {
            get => threshold;
            set
            {
                threshold = value;
                UpdateRecording();
            }
        }

        // The own user is the sender in the Header and is not listed.
        public IEnumerable<Participant> Participants => Info.Participants()
            .Where(user => user.Id != ownId)
            .Select(user => new Participant()
            {
                user = user,
                Talking = lastHeard.TryGetValue(user.Id, out DateTime time) && DateTime.UtcNow - time < talkingTime
            });

        Audio audio = new Audio();
        OpusEncoder encoder = new OpusEncoder(Audio.samplingRate, Audio.channels);
        Dictionary<int, OpusDecoder> decoders = new Dictionary<int, OpusDecoder>();
        ConcurrentDictionary<int, DateTime> lastHeard = new ConcurrentDictionary<int, DateTime>();
        ConcurrentDictionary<int, bool> muted = new ConcurrentDictionary<int, bool>();
        UdpClient client;
        int ownId;
        double? threshold;
        bool transmitting;
        bool recording;
        volatile bool ended;
        // The recorded audio not yet sent, less than one frame.
        byte[] pcm = new byte[frameBytes];
        int pcmLength;

        public Call(Message message)
        {
            Message = message;
        }

        public void Start(string host, int port)
        {
            ownId = BitConverter.ToInt32(Info.Header, 0);
            client = new UdpClient();
            client.Connect(host, port);
            // An empty frame tells the call server where to send this participant's audio.
            client.Send(Info.Header, Info.Header.Length);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void End()
        {
            ended = true;
            UpdateRecording();
            client.Close();
            lock (audio)
            {
                audio.StopPlaying();
            }
        }

        public void StartTransmission()
        {
            transmitting = true;
            UpdateRecording();
        }

        public void StopTransmission()
        {
            transmitting = false;
            UpdateRecording();
        }

        public bool IsMutedUser(User user)
        {
            return muted.ContainsKey(user.Id);
        }

        public void MuteUser(User user)
        {
            muted[user.Id] = true;
        }

        public void UnmuteUser(User user)
        {
            muted.TryRemove(user.Id, out _);
        }

        /// <summary>
        /// The level in dB of the samples' root mean square, in sample units: full scale is about
        /// 90, silence is -∞ and no samples give NaN.
        /// </summary>
        public static double CalculateDecibelRootMeanSquare(short[] samples)
        {
            double sum = 0;
            foreach (short sample in samples)
                sum += (double)sample * sample;
            return 20 * Math.Log10(Math.Sqrt(sum / samples.Length));
        }

        // The microphone runs while transmitting or while voice activation is on.
        void UpdateRecording()
        {
            lock (audio)
            {
                bool record = !ended && (transmitting || threshold != null);
                if (record && !recording)
                    audio.StartRecording(OnRecorded);
                else if (!record && recording)
                    audio.StopRecording();
                recording = record;
            }
        }

        void OnRecorded(byte[] buffer, int length)
        {
            // Audio delivers 50 ms buffers; Opus takes 20 ms frames, so the rest waits for the next buffer.
            for (int offset = 0; offset < length;)
            {
                int count = Math.Min(length - offset, frameBytes - pcmLength);
                Buffer.BlockCopy(buffer, offset, pcm, pcmLength, count);
                offset += count;
                pcmLength += count;
                if (pcmLength == frameBytes)
                {
                    pcmLength = 0;
                    SendFrame();
                }
            }
        }

        void SendFrame()
        {
            short[] samples = new short[frameBytes / 2];
            Buffer.BlockCopy(pcm, 0, samples, 0, frameBytes);
            if (!transmitting && !(CalculateDecibelRootMeanSquare(samples) > threshold))
                return;
            byte[] packet = SecretBox.Create(encoder.Encode(samples), Info.Nonce, Info.OneTimeKey);
            byte[] datagram = Info.Header.Concat(packet).ToArray();
            client.Send(datagram, datagram.Length);
        }

        void Receive()
        {
            IPEndPoint from = null;
            while (!ended)
            {
                try
                {
                    byte[] datagram = client.Receive(ref from);
                    int headerLength = Info.Header.Length;
                    // A bare Header carries no audio; the sender's user id leads its Header.
                    if (datagram.Length <= headerLength)
                        continue;
                    int sender = BitConverter.ToInt32(datagram, 0);
                    if (muted.ContainsKey(sender))
                        continue;
                    byte[] packet = SecretBox.Open(datagram.Skip(headerLength).ToArray(), Info.Nonce, Info.OneTimeKey);
                    if (!decoders.TryGetValue(sender, out OpusDecoder decoder))
                        decoders[sender] = decoder = new OpusDecoder(Audio.samplingRate, Audio.channels);
                    short[] samples = decoder.DecodePacket(packet);
                    byte[] data = new byte[samples.Length * 2];
                    Buffer.BlockCopy(samples, 0, data, 0, data.Length);
                    lastHeard[sender] = DateTime.UtcNow;
                    lock (audio)
                    {
                        if (!ended)
                            audio.Play(sender, data);
                    }
                }
                catch (Exception e)
                {
                    // Closing the client in End also ends up here.
                    if (!ended)
                        Main.Logger(Main.LogSeverity.WARN, "Call: dropped a voice datagram: " + e.Message);
                }
            }
        }
    }
}
