/*
 * Extension methods that write and read three value types field by field: quaternions and integer
 * vectors in a NetBuffer, and float vectors through BinaryWriter and BinaryReader. Nothing tags or
 * delimits the fields, so each Read method must take them in the same order as its Write, and the
 * two must change together.
 */
using System.IO;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.Serialization
{
    // Values the shared code writes itself; Vector2/Vector3/Point/rotations in a NetBuffer come from Lidgren.Network.Xna.
    public static class XNAExtensions
    {
        // Quaternion: 4 x f32 (X, Y, Z, W).
        public static void Write(this NetBuffer _buffer, Quaternion _quaternion)
        {
            // Four 32-bit floats, 128 bits in all, with no length or type prefix, so a reader that
            // skips this value must skip four singles.
            _buffer.Write(_quaternion.X);
            _buffer.Write(_quaternion.Y);
            _buffer.Write(_quaternion.Z);
            _buffer.Write(_quaternion.W);
        }

        public static Quaternion ReadQuaternion(this NetBuffer _buffer)
        {
            // Reading into locals first keeps the four reads in the written order X, Y, Z, W,
            // matching Write above.
            float fX = _buffer.ReadSingle();
            float fY = _buffer.ReadSingle();
            float fZ = _buffer.ReadSingle();
            float fW = _buffer.ReadSingle();
            return new Quaternion(fX, fY, fZ, fW);
        }

        // IntVector3: 3 x i32.
        public static void Write(this NetBuffer _buffer, IntVector3 _vector)
        {
            _buffer.Write(_vector.X);
            _buffer.Write(_vector.Y);
            _buffer.Write(_vector.Z);
        }

        public static IntVector3 ReadIntVector3(this NetBuffer _buffer)
        {
            int iX = _buffer.ReadInt32();
            int iY = _buffer.ReadInt32();
            int iZ = _buffer.ReadInt32();
            return new IntVector3(iX, iY, iZ);
        }

        // Vector3 in a binary file: 3 x f32.
        public static void Write(this BinaryWriter _writer, Vector3 _vector)
        {
            // Three singles, 12 bytes in BinaryWriter's little-endian layout; ReadVector3 below
            // consumes the same 12 bytes in the same order.
            _writer.Write(_vector.X);
            _writer.Write(_vector.Y);
            _writer.Write(_vector.Z);
        }

        public static Vector3 ReadVector3(this BinaryReader _reader)
        {
            float fX = _reader.ReadSingle();
            float fY = _reader.ReadSingle();
            float fZ = _reader.ReadSingle();
            return new Vector3(fX, fY, fZ);
        }
    }
}
