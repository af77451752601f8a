// Replacement of NuclearWinter: OggSong, a silent Ogg Vorbis song (the data is checked, nothing is played).
using System;
using System.IO;

namespace NuclearWinter.Audio
{
    public class OggSong : IDisposable
    {
        public OggSong(string _strPath)
        {
            using(var stream = File.OpenRead(_strPath)) Check(stream);
        }

        public OggSong(Stream _stream)
        {
            Check(_stream);
        }

        static void Check(Stream _stream)
        {
            var aHeader = new byte[4];
            int iRead = _stream.Read(aHeader, 0, 4);
            if(iRead < 4 || aHeader[0] != 'O' || aHeader[1] != 'g' || aHeader[2] != 'g' || aHeader[3] != 'S') throw new InvalidDataException("Not an Ogg stream");
        }

        public void Play() { }
        public void Stop() { }
        public void Dispose() { }
    }
}
