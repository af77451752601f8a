namespace CraftStudio.i18n {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;


    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class GameControls {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal GameControls() {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    ResourceManager temp = new ResourceManager("CraftStudio.i18n.GameControls", typeof(GameControls).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string A {
            get {
                return ResourceManager.GetString("A", resourceCulture);
            }
        }
        
        internal static string AxisGravity {
            get {
                return ResourceManager.GetString("AxisGravity", resourceCulture);
            }
        }
        
        internal static string AxisSensitivity {
            get {
                return ResourceManager.GetString("AxisSensitivity", resourceCulture);
            }
        }
        
        internal static string AxisSnap {
            get {
                return ResourceManager.GetString("AxisSnap", resourceCulture);
            }
        }
        
        internal static string B {
            get {
                return ResourceManager.GetString("B", resourceCulture);
            }
        }
        
        internal static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }
        
        internal static string BigButton {
            get {
                return ResourceManager.GetString("BigButton", resourceCulture);
            }
        }
        
        internal static string Button {
            get {
                return ResourceManager.GetString("Button", resourceCulture);
            }
        }
        
        internal static string DPadDown {
            get {
                return ResourceManager.GetString("DPadDown", resourceCulture);
            }
        }
        
        internal static string DPadLeft {
            get {
                return ResourceManager.GetString("DPadLeft", resourceCulture);
            }
        }
        
        internal static string DPadRight {
            get {
                return ResourceManager.GetString("DPadRight", resourceCulture);
            }
        }
        
        internal static string DPadUp {
            get {
                return ResourceManager.GetString("DPadUp", resourceCulture);
            }
        }
        
        internal static string Joystick {
            get {
                return ResourceManager.GetString("Joystick", resourceCulture);
            }
        }
        
        internal static string JoystickAxis {
            get {
                return ResourceManager.GetString("JoystickAxis", resourceCulture);
            }
        }
        
        internal static string JoystickAxisDeadZone {
            get {
                return ResourceManager.GetString("JoystickAxisDeadZone", resourceCulture);
            }
        }
        
        internal static string Key {
            get {
                return ResourceManager.GetString("Key", resourceCulture);
            }
        }
        
        internal static string LeftShoulder {
            get {
                return ResourceManager.GetString("LeftShoulder", resourceCulture);
            }
        }
        
        internal static string LeftStick {
            get {
                return ResourceManager.GetString("LeftStick", resourceCulture);
            }
        }
        
        internal static string LeftStickHorizontal {
            get {
                return ResourceManager.GetString("LeftStickHorizontal", resourceCulture);
            }
        }
        
        internal static string LeftStickVertical {
            get {
                return ResourceManager.GetString("LeftStickVertical", resourceCulture);
            }
        }
        
        internal static string LeftThumbstickDown {
            get {
                return ResourceManager.GetString("LeftThumbstickDown", resourceCulture);
            }
        }
        
        internal static string LeftThumbstickLeft {
            get {
                return ResourceManager.GetString("LeftThumbstickLeft", resourceCulture);
            }
        }
        
        internal static string LeftThumbstickRight {
            get {
                return ResourceManager.GetString("LeftThumbstickRight", resourceCulture);
            }
        }
        
        internal static string LeftThumbstickUp {
            get {
                return ResourceManager.GetString("LeftThumbstickUp", resourceCulture);
            }
        }
        
        internal static string LeftTrigger {
            get {
                return ResourceManager.GetString("LeftTrigger", resourceCulture);
            }
        }
        
        internal static string MouseButtonLeft {
            get {
                return ResourceManager.GetString("MouseButtonLeft", resourceCulture);
            }
        }
        
        internal static string MouseButtonMiddle {
            get {
                return ResourceManager.GetString("MouseButtonMiddle", resourceCulture);
            }
        }
        
        internal static string MouseButtonRight {
            get {
                return ResourceManager.GetString("MouseButtonRight", resourceCulture);
            }
        }
        
        internal static string MouseButtonScrollWheelDown {
            get {
                return ResourceManager.GetString("MouseButtonScrollWheelDown", resourceCulture);
            }
        }
        
        internal static string MouseButtonScrollWheelUp {
            get {
                return ResourceManager.GetString("MouseButtonScrollWheelUp", resourceCulture);
            }
        }
        
        internal static string MouseButtonX1 {
            get {
                return ResourceManager.GetString("MouseButtonX1", resourceCulture);
            }
        }
        
        internal static string MouseButtonX2 {
            get {
                return ResourceManager.GetString("MouseButtonX2", resourceCulture);
            }
        }
        
        internal static string NegativeButton {
            get {
                return ResourceManager.GetString("NegativeButton", resourceCulture);
            }
        }
        
        internal static string NegativeKey {
            get {
                return ResourceManager.GetString("NegativeKey", resourceCulture);
            }
        }
        
        internal static string PositiveButton {
            get {
                return ResourceManager.GetString("PositiveButton", resourceCulture);
            }
        }
        
        internal static string PositiveKey {
            get {
                return ResourceManager.GetString("PositiveKey", resourceCulture);
            }
        }
        
        internal static string RightShoulder {
            get {
                return ResourceManager.GetString("RightShoulder", resourceCulture);
            }
        }
        
        internal static string RightStick {
            get {
                return ResourceManager.GetString("RightStick", resourceCulture);
            }
        }
        
        internal static string RightStickHorizontal {
            get {
                return ResourceManager.GetString("RightStickHorizontal", resourceCulture);
            }
        }
        
        internal static string RightStickVertical {
            get {
                return ResourceManager.GetString("RightStickVertical", resourceCulture);
            }
        }
        
        internal static string RightThumbstickDown {
            get {
                return ResourceManager.GetString("RightThumbstickDown", resourceCulture);
            }
        }
        
        internal static string RightThumbstickLeft {
            get {
                return ResourceManager.GetString("RightThumbstickLeft", resourceCulture);
            }
        }
        
        internal static string RightThumbstickRight {
            get {
                return ResourceManager.GetString("RightThumbstickRight", resourceCulture);
            }
        }
        
        internal static string RightThumbstickUp {
            get {
                return ResourceManager.GetString("RightThumbstickUp", resourceCulture);
            }
        }
        
        internal static string RightTrigger {
            get {
                return ResourceManager.GetString("RightTrigger", resourceCulture);
            }
        }
        
        internal static string Source {
            get {
                return ResourceManager.GetString("Source", resourceCulture);
            }
        }
        
        internal static string SourceJoystickAxis {
            get {
                return ResourceManager.GetString("SourceJoystickAxis", resourceCulture);
            }
        }
        
        internal static string SourceJoystickButton {
            get {
                return ResourceManager.GetString("SourceJoystickButton", resourceCulture);
            }
        }
        
        internal static string SourceKeyboard {
            get {
                return ResourceManager.GetString("SourceKeyboard", resourceCulture);
            }
        }
        
        internal static string SourceMouseButton {
            get {
                return ResourceManager.GetString("SourceMouseButton", resourceCulture);
            }
        }
        
        internal static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        
        internal static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        internal static string TypeAxis {
            get {
                return ResourceManager.GetString("TypeAxis", resourceCulture);
            }
        }
        
        internal static string TypeButton {
            get {
                return ResourceManager.GetString("TypeButton", resourceCulture);
            }
        }
        
        internal static string X {
            get {
                return ResourceManager.GetString("X", resourceCulture);
            }
        }
        
        internal static string Y {
            get {
                return ResourceManager.GetString("Y", resourceCulture);
            }
        }
    }
}
