// Stand-in of XNA 4: SoundEffect and SoundEffectInstance keep their state and play nothing.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState { Playing, Paused, Stopped }

    public enum AudioChannels { Mono = 1, Stereo = 2 }

    public sealed class SoundEffect : IDisposable
    {
        public SoundEffect(byte[] _buffer, int _sampleRate, AudioChannels _channels)
        {
            Duration = TimeSpan.FromSeconds(_buffer.Length / (double)(_sampleRate * (int)_channels * 2));
        }

        SoundEffect(TimeSpan _duration) { Duration = _duration; }

        public static float MasterVolume { get; set; } = 1f;
        public TimeSpan Duration { get; private set; }
        public string Name { get; set; }
        public bool IsDisposed { get; private set; }

        // Reads the length from a RIFF/WAVE header; throws for anything that is not PCM wave data
        public static SoundEffect FromStream(Stream _stream)
        {
            const string strError = "Ensure that the specified stream contains valid PCM mono or stereo wave data.";
            try
            {
                BinaryReader reader = new BinaryReader(_stream);
                if (Tag(reader) != "RIFF") throw new ArgumentException(strError);
                reader.ReadInt32();
                if (Tag(reader) != "WAVE") throw new ArgumentException(strError);
                int iByteRate = 0;
                while (true)
                {
                    string strChunk = Tag(reader);
                    int iSize = reader.ReadInt32();
                    if (strChunk == "fmt ")
                    {
                        short sFormat = reader.ReadInt16();
                        if (sFormat != 1 && sFormat != -2) throw new ArgumentException(strError);
                        reader.ReadInt16(); reader.ReadInt32();
                        iByteRate = reader.ReadInt32();
                        reader.ReadBytes(iSize - 12);
                    }
                    else if (strChunk == "data")
                    {
                        if (iByteRate <= 0) throw new ArgumentException(strError);
                        return new SoundEffect(TimeSpan.FromSeconds(iSize / (double)iByteRate));
                    }
                    else reader.ReadBytes(iSize + (iSize & 1));
                }
            }
            catch (EndOfStreamException) { throw new ArgumentException(strError); }
        }

        static string Tag(BinaryReader _reader) { return System.Text.Encoding.ASCII.GetString(_reader.ReadBytes(4)); }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(this); }
        public bool Play() { return true; }
        public bool Play(float _volume, float _pitch, float _pan) { return true; }
        public void Dispose() { IsDisposed = true; }
    }

    public sealed class SoundEffectInstance : IDisposable
    {
        readonly SoundEffect mSoundEffect;
        readonly Stopwatch mPlayTime = new Stopwatch();
        SoundState mState = SoundState.Stopped;

        internal SoundEffectInstance(SoundEffect _soundEffect) { mSoundEffect = _soundEffect; Volume = 1f; }

        public float Volume { get; set; }
        public float Pitch { get; set; }
        public float Pan { get; set; }
        public bool IsLooped { get; set; }
        public bool IsDisposed { get; private set; }

        // A non-looped sound stops by itself once its duration has passed
        public SoundState State
        {
            get
            {
                if (mState == SoundState.Playing && !IsLooped && mPlayTime.Elapsed >= mSoundEffect.Duration) Stop();
                return mState;
            }
        }

        public void Play()
        {
            if (mState == SoundState.Stopped) mPlayTime.Reset();
            mPlayTime.Start();
            mState = SoundState.Playing;
        }

        public void Pause()
        {
            if (mState != SoundState.Playing) return;
            mPlayTime.Stop();
            mState = SoundState.Paused;
        }

        public void Resume() { if (mState == SoundState.Paused) Play(); }
        public void Stop() { mPlayTime.Reset(); mState = SoundState.Stopped; }
        public void Stop(bool _bImmediate) { Stop(); }
        public void Dispose() { Stop(); IsDisposed = true; }
    }
}
