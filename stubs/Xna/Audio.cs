// Stand-in of XNA 4: SoundEffect and SoundEffectInstance play nothing.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioChannels { Mono = 1 }

    public sealed class SoundEffect : IDisposable
    {
        /// <summary>
        /// All three arguments are ignored and nothing is checked; the XNA constructor builds a
        /// playable sound from the PCM buffer.
        /// </summary>
        public SoundEffect(byte[] _buffer, int _sampleRate, AudioChannels _channels) { }

        SoundEffect() { }

        // Reads the RIFF/WAVE header; throws for anything that is not PCM wave data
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
                        // The samples in the data chunk are never read, so the returned sound is
                        // silent, whereas XNA loads them.
                        return new SoundEffect();
                    }
                    else reader.ReadBytes(iSize + (iSize & 1));
                }
            }
            catch (EndOfStreamException) { throw new ArgumentException(strError); }
        }

        static string Tag(BinaryReader _reader) { return System.Text.Encoding.ASCII.GetString(_reader.ReadBytes(4)); }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(); }
        public void Dispose() { }
    }

    public sealed class SoundEffectInstance : IDisposable
    {
        internal SoundEffectInstance() { }

        public void Play() { }
        public void Stop() { }
        public void Dispose() { }
    }
}
