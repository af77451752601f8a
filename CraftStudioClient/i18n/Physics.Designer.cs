namespace CraftStudio.i18n {
    using System.Globalization;
    using System.Resources;

    // Strongly-typed resource class for i18n/Physics.resx (written like the other i18n Designer classes).
    internal class Physics {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Physics() {
        }

        internal static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("CraftStudio.i18n.Physics", typeof(Physics).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string ColliderMap {
            get {
                return ResourceManager.GetString("ColliderMap", resourceCulture);
            }
        }

        internal static string Dynamic {
            get {
                return ResourceManager.GetString("Dynamic", resourceCulture);
            }
        }

        internal static string DynamicDetails {
            get {
                return ResourceManager.GetString("DynamicDetails", resourceCulture);
            }
        }

        internal static string FreezePosition {
            get {
                return ResourceManager.GetString("FreezePosition", resourceCulture);
            }
        }

        internal static string FreezeRotation {
            get {
                return ResourceManager.GetString("FreezeRotation", resourceCulture);
            }
        }

        internal static string Height {
            get {
                return ResourceManager.GetString("Height", resourceCulture);
            }
        }

        internal static string Kinematic {
            get {
                return ResourceManager.GetString("Kinematic", resourceCulture);
            }
        }

        internal static string KinematicDetails {
            get {
                return ResourceManager.GetString("KinematicDetails", resourceCulture);
            }
        }

        internal static string Mass {
            get {
                return ResourceManager.GetString("Mass", resourceCulture);
            }
        }

        internal static string PrimitiveBox {
            get {
                return ResourceManager.GetString("PrimitiveBox", resourceCulture);
            }
        }

        internal static string PrimitiveCapsule {
            get {
                return ResourceManager.GetString("PrimitiveCapsule", resourceCulture);
            }
        }

        internal static string PrimitiveSphere {
            get {
                return ResourceManager.GetString("PrimitiveSphere", resourceCulture);
            }
        }

        internal static string Radius {
            get {
                return ResourceManager.GetString("Radius", resourceCulture);
            }
        }

        internal static string Size {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }

        internal static string Static {
            get {
                return ResourceManager.GetString("Static", resourceCulture);
            }
        }

        internal static string StaticDetails {
            get {
                return ResourceManager.GetString("StaticDetails", resourceCulture);
            }
        }
    }
}
