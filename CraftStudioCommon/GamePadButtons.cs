/*
 * Numbers gamepad inputs in declaration order, from DPadUp at 0 to BigButton at 24. A stored index
 * names the same input only while this order stays unchanged.
 */
namespace CraftStudioCommon
{
    // Joystick button index of a game control, sent as one byte.
    public enum GamePadButtons : byte
    {
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        LeftStick,
        LeftThumbstickUp,
        LeftThumbstickDown,
        LeftThumbstickRight,
        LeftThumbstickLeft,
        RightStick,
        RightThumbstickUp,
        RightThumbstickDown,
        RightThumbstickRight,
        RightThumbstickLeft,
        /// <summary>
        /// A is 14, and the face buttons run A, B, X, Y as 14 to 17.
        /// </summary>
        A,
        B,
        X,
        Y,
        LeftShoulder,
        RightShoulder,
        LeftTrigger,
        RightTrigger,
        Start,
        Back,
        BigButton,
    }
}
