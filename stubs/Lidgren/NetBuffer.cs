// Replacement of Lidgren.Network: the bit-packed message buffer (a bool is one bit, numbers little-endian, strings as a var-length byte count + UTF-8).
using System;
using System.Net;
using System.Text;

namespace Lidgren.Network
{
    public class NetBuffer
    {
        byte[]  mData = new byte[16];
        int     miLengthBits;
        long    mlPosition;

        //----------------------------------------------------------------------
        public byte[] Data
        {
            get { return mData; }
            // This setter also sets the length to the whole array and rewinds the read position,
            // whereas Lidgren's setter only replaces the array and leaves LengthBits and Position
            // as they were.
            set { mData = value ?? new byte[0]; miLengthBits = mData.Length * 8; mlPosition = 0; }
        }

        public int LengthBits
        {
            get { return miLengthBits; }
            set { EnsureBits(value); miLengthBits = value; }
        }

        public int LengthBytes { get { return (miLengthBits + 7) / 8; } }
        public long Position { get { return mlPosition; } set { mlPosition = value; } }
        public int PositionInBytes { get { return (int)(mlPosition / 8); } }

        public byte[] PeekDataBuffer() { return mData; }

        //----------------------------------------------------------------------
        void EnsureBits(int _iBits)
        {
            int iBytes = (_iBits + 7) / 8;
            if (iBytes > mData.Length)
            {
                Array.Resize(ref mData, Math.Max(iBytes, mData.Length * 2));
            }
        }

        void WriteBits(ulong _uiValue, int _iBits)
        {
            EnsureBits(miLengthBits + _iBits);
            for (int i = 0; i < _iBits;)
            {
                int iBitInByte = miLengthBits & 7;
                int iCount = Math.Min(8 - iBitInByte, _iBits - i);
                int iMask = (1 << iCount) - 1;
                int iIndex = miLengthBits >> 3;
                mData[iIndex] = (byte)((mData[iIndex] & ~(iMask << iBitInByte)) | ((int)((_uiValue >> i) & (ulong)iMask) << iBitInByte));
                miLengthBits += iCount;
                i += iCount;
            }
        }

        ulong ReadBits(int _iBits)
        {
            if (mlPosition + _iBits > miLengthBits) throw new IndexOutOfRangeException("Trying to read past the buffer size");

            ulong uiValue = 0;
            for (int i = 0; i < _iBits;)
            {
                int iBitInByte = (int)(mlPosition & 7);
                int iCount = Math.Min(8 - iBitInByte, _iBits - i);
                ulong uiBits = (ulong)((mData[mlPosition >> 3] >> iBitInByte) & ((1 << iCount) - 1));
                uiValue |= uiBits << i;
                mlPosition += iCount;
                i += iCount;
            }
            return uiValue;
        }

        //----------------------------------------------------------------------
        public void Write(bool _bValue) { WriteBits(_bValue ? 1UL : 0UL, 1); }
        public void Write(byte _value) { WriteBits(_value, 8); }
        public void Write(short _value) { WriteBits((ushort)_value, 16); }
        public void Write(ushort _value) { WriteBits(_value, 16); }
        public void Write(int _value) { WriteBits((uint)_value, 32); }
        public void Write(uint _value) { WriteBits(_value, 32); }
        public void Write(long _value) { WriteBits((ulong)_value, 64); }
        public void Write(float _fValue) { WriteBits(BitConverter.ToUInt32(BitConverter.GetBytes(_fValue), 0), 32); }
        public void Write(double _fValue) { WriteBits((ulong)BitConverter.DoubleToInt64Bits(_fValue), 64); }
        public void Write(byte[] _data) { Write(_data, 0, _data.Length); }

        public void Write(byte[] _data, int _iOffset, int _iCount)
        {
            if ((miLengthBits & 7) == 0)
            {
                EnsureBits(miLengthBits + _iCount * 8);
                Buffer.BlockCopy(_data, _iOffset, mData, miLengthBits / 8, _iCount);
                miLengthBits += _iCount * 8;
            }
            else
            {
                for (int i = 0; i < _iCount; i++) WriteBits(_data[_iOffset + i], 8);
            }
        }

        public void Write(string _strValue)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_strValue ?? "");
            WriteVariableUInt32((uint)bytes.Length);
            Write(bytes);
        }

        public void Write(IPEndPoint _endPoint)
        {
            byte[] bytes = _endPoint.Address.GetAddressBytes();
            Write((byte)bytes.Length);
            Write(bytes);
            Write((ushort)_endPoint.Port);
        }

        public void WriteVariableUInt32(uint _uiValue)
        {
            do
            {
                byte b = (byte)(_uiValue & 0x7f);
                _uiValue >>= 7;
                Write((byte)(_uiValue != 0 ? b | 0x80 : b));
            }
            while (_uiValue != 0);
        }

        public void WritePadBits() { miLengthBits = (miLengthBits + 7) / 8 * 8; EnsureBits(miLengthBits); }

        /// Writes a float in [-1, 1] with the given number of bits
        public void WriteSignedSingle(float _fValue, int _iBits)
        {
            // Clamps input outside [-1, 1] and rounds to the nearest step, whereas Lidgren
            // truncates toward zero and only asserts the range, so the two can encode the same
            // value one step apart.
            uint uiMax = (1u << _iBits) - 1;
            float fUnit = (Math.Max(-1f, Math.Min(1f, _fValue)) + 1f) * 0.5f;
            WriteBits((uint)Math.Round(fUnit * uiMax), _iBits);
        }

        //----------------------------------------------------------------------
        public bool ReadBoolean() { return ReadBits(1) != 0; }
        public byte ReadByte() { return (byte)ReadBits(8); }
        public ushort ReadUInt16() { return (ushort)ReadBits(16); }
        public int ReadInt32() { return (int)ReadBits(32); }
        public uint ReadUInt32() { return (uint)ReadBits(32); }
        public long ReadInt64() { return (long)ReadBits(64); }
        public float ReadSingle() { return BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadBits(32)), 0); }
        public double ReadDouble() { return BitConverter.Int64BitsToDouble((long)ReadBits(64)); }

        public byte PeekByte()
        {
            long lPosition = mlPosition;
            byte value = ReadByte();
            mlPosition = lPosition;
            return value;
        }

        public byte[] ReadBytes(int _iCount)
        {
            if (_iCount < 0 || mlPosition + _iCount * 8L > miLengthBits) throw new IndexOutOfRangeException("Trying to read past the buffer size");

            byte[] bytes = new byte[_iCount];
            if ((mlPosition & 7) == 0)
            {
                Buffer.BlockCopy(mData, (int)(mlPosition / 8), bytes, 0, _iCount);
                mlPosition += _iCount * 8L;
            }
            else
            {
                for (int i = 0; i < _iCount; i++) bytes[i] = ReadByte();
            }
            return bytes;
        }

        public uint ReadVariableUInt32()
        {
            uint uiValue = 0;
            for (int iShift = 0; ; iShift += 7)
            {
                byte b = ReadByte();
                uiValue |= (uint)(b & 0x7f) << iShift;
                if ((b & 0x80) == 0) return uiValue;
                if (iShift > 28) throw new FormatException("Bad variable-length integer");
            }
        }

        public string ReadString()
        {
            int iLength = (int)ReadVariableUInt32();
            return Encoding.UTF8.GetString(ReadBytes(iLength));
        }

        public IPEndPoint ReadIPEndPoint()
        {
            byte[] address = ReadBytes(ReadByte());
            return new IPEndPoint(new IPAddress(address), ReadUInt16());
        }

        public void ReadPadBits() { mlPosition = (mlPosition + 7) / 8 * 8; }

        public float ReadSignedSingle(int _iBits)
        {
            uint uiMax = (1u << _iBits) - 1;
            return (float)ReadBits(_iBits) / uiMax * 2f - 1f;
        }
    }

    public class NetOutgoingMessage : NetBuffer
    {
    }

    public class NetIncomingMessage : NetBuffer
    {
        public NetIncomingMessageType MessageType { get; internal set; }
        public NetConnection SenderConnection { get; internal set; }
        public IPEndPoint SenderEndPoint { get; internal set; }
    }
}
