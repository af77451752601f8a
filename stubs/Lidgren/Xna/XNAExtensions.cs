// Replacement of Lidgren.Network.Xna: writing and reading XNA values in a NetBuffer.
using Microsoft.Xna.Framework;

namespace Lidgren.Network.Xna
{
    public static class XNAExtensions
    {
        public static void Write(this NetBuffer _buffer, Point _point)
        {
            _buffer.Write(_point.X);
            _buffer.Write(_point.Y);
        }

        public static Point ReadPoint(this NetBuffer _buffer)
        {
            return new Point(_buffer.ReadInt32(), _buffer.ReadInt32());
        }

        public static void Write(this NetBuffer _buffer, Vector2 _vector)
        {
            _buffer.Write(_vector.X);
            _buffer.Write(_vector.Y);
        }

        public static void Write(this NetBuffer _buffer, Vector3 _vector)
        {
            _buffer.Write(_vector.X);
            _buffer.Write(_vector.Y);
            _buffer.Write(_vector.Z);
        }

        public static Vector3 ReadVector3(this NetBuffer _buffer)
        {
            return new Vector3(_buffer.ReadSingle(), _buffer.ReadSingle(), _buffer.ReadSingle());
        }

        /// Writes a unit quaternion with the given number of bits per element
        public static void WriteRotation(this NetBuffer _buffer, Quaternion _rotation, int _iBitsPerElement)
        {
            // Unlike Lidgren, which clamps each element to [-1, 1] and keeps the sign, this stub
            // negates quaternions with negative W and does not clamp.
            if (_rotation.W < 0f)
            {
                _rotation = new Quaternion(-_rotation.X, -_rotation.Y, -_rotation.Z, -_rotation.W);
            }
            _buffer.WriteSignedSingle(_rotation.X, _iBitsPerElement);
            _buffer.WriteSignedSingle(_rotation.Y, _iBitsPerElement);
            _buffer.WriteSignedSingle(_rotation.Z, _iBitsPerElement);
            _buffer.WriteSignedSingle(_rotation.W, _iBitsPerElement);
        }

        public static Quaternion ReadRotation(this NetBuffer _buffer, int _iBitsPerElement)
        {
            Quaternion rotation = new Quaternion(_buffer.ReadSignedSingle(_iBitsPerElement), _buffer.ReadSignedSingle(_iBitsPerElement), _buffer.ReadSignedSingle(_iBitsPerElement), _buffer.ReadSignedSingle(_iBitsPerElement));
            // Lidgren does not normalize here.
            rotation.Normalize();
            return rotation;
        }
    }
}
