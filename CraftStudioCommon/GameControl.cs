/*
 * Holds one input binding of a game project (a positive and negative key or button pair, or a
 * joystick axis, plus three axis tuning values) and copies it to and from a Lidgren NetBuffer.
 * Serialize and Deserialize walk the fields in the same fixed order, so a field added to one must
 * be added at the same position in the other. Enums and XNA keys travel as single bytes, and the
 * tuning values as 32-bit floats.
 */
using Lidgren.Network;
using Microsoft.Xna.Framework.Input;

namespace CraftStudioCommon
{
    public class GameControl
    {
        /// <summary>
        /// Byte-backed, so Axis is written as 0 and Button as 1.
        /// </summary>
        public enum ControlType : byte
        {
            Axis,
            Button,
        }

        /// <summary>
        /// The values are Keyboard 0, MouseButton 1, JoystickButton 2 and JoystickAxis 3.
        /// Reordering these members changes what already stored or sent bytes mean.
        /// </summary>
        public enum ControlSource : byte
        {
            Keyboard,
            MouseButton,
            JoystickButton,
            JoystickAxis,
        }

        public ushort Id;
        public string Name;
        public ControlType Type;
        public ControlSource Source;

        /// <summary>
        /// Every binding field is written whatever Type and Source hold, so the record's size
        /// depends only on the length of Name.
        /// </summary>
        public Keys PositiveKey;
        public Keys NegativeKey;
        public byte PositiveButtonIndex;
        public byte NegativeButtonIndex;

        public byte JoystickIndex;
        public byte JoystickAxisIndex;
        public float JoystickAxisDeadZone;

        public float AxisSensitivity;
        public float AxisGravity;
        public bool AxisSnap;

        //----------------------------------------------------------------------
        // Layout: u16 id, string name, u8 type, u8 source, u8 positive key, u8 negative key,
        // u8 positive button, u8 negative button, u8 joystick, u8 joystick axis, f32 dead zone,
        // f32 sensitivity, f32 gravity, bool snap.
        public void Serialize(NetBuffer _buffer)
        {
            _buffer.Write(Id);
            _buffer.Write(Name);
            _buffer.Write((byte)Type);
            _buffer.Write((byte)Source);
            // XNA's Keys values all fit in a byte, so this cast keeps the key intact.
            _buffer.Write((byte)PositiveKey);
            _buffer.Write((byte)NegativeKey);
            _buffer.Write(PositiveButtonIndex);
            _buffer.Write(NegativeButtonIndex);
            _buffer.Write(JoystickIndex);
            _buffer.Write(JoystickAxisIndex);
            _buffer.Write(JoystickAxisDeadZone);
            _buffer.Write(AxisSensitivity);
            _buffer.Write(AxisGravity);
            _buffer.Write(AxisSnap);
        }

        public static GameControl Deserialize(NetBuffer _buffer, ushort _uiFormatVersion = 1)
        {
            GameControl control = new GameControl();
            // NetBuffer carries no field tags. A read made out of Serialize's order would silently
            // take another field's bytes.
            control.Id = _buffer.ReadUInt16();
            control.Name = _buffer.ReadString();
            control.Type = (ControlType)_buffer.ReadByte();
            control.Source = (ControlSource)_buffer.ReadByte();
            control.PositiveKey = (Keys)_buffer.ReadByte();
            control.NegativeKey = (Keys)_buffer.ReadByte();
            control.PositiveButtonIndex = _buffer.ReadByte();
            control.NegativeButtonIndex = _buffer.ReadByte();
            control.JoystickIndex = _buffer.ReadByte();
            control.JoystickAxisIndex = _buffer.ReadByte();
            control.JoystickAxisDeadZone = _buffer.ReadSingle();
            control.AxisSensitivity = _buffer.ReadSingle();
            control.AxisGravity = _buffer.ReadSingle();
            control.AxisSnap = _buffer.ReadBoolean();
            return control;
        }
    }
}
