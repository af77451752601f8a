/*
 * Defines the components a scene game object can carry and how each one is stored and edited. Each
 * component has three paths: Serialize and Deserialize for its stored bytes, ApplyMessage for a
 * network edit that starts with a sub-message byte, and UpdateAssetReferences to remap asset ids.
 * Create turns a type byte into a fresh component with default values. Clone uses Create plus a
 * serialize-then-deserialize round trip to copy a component. Asset id fields hold ushort.MaxValue
 * until an asset is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;
using Lidgren.Network.Xna;
using CraftStudioCommon.Serialization;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData.Components
{
    /// <summary>
    /// Byte-backed, from Transform 0 to NetworkSync 7. CameraRenderer is built as the Camera class.
    /// </summary>
    public enum GameObjectComponentType : byte
    {
        Transform,
        ModelRenderer,
        MapRenderer,
        CameraRenderer,
        TextRenderer,
        ScriptedBehavior,
        Physics,
        NetworkSync,
    }

    //--------------------------------------------------------------------------
    // A component of a game object. ApplyMessage reads a sub-message (u8 type, value) as the client writes it
    // after the MutateGameObjectComponent header, and changes the component.
    public abstract class Component
    {
        /// <summary>
        /// Serialize does not write this id, which is why Clone copies it by hand.
        /// </summary>
        public ushort ComponentId;

        public abstract GameObjectComponentType ComponentType { get; }

        public static Component Create(GameObjectComponentType _type)
        {
            switch (_type)
            {
                case GameObjectComponentType.Transform: return new Transform();
                case GameObjectComponentType.ModelRenderer: return new ModelRenderer();
                case GameObjectComponentType.MapRenderer: return new MapRenderer();
                case GameObjectComponentType.CameraRenderer: return new Camera();
                case GameObjectComponentType.TextRenderer: return new TextRenderer();
                case GameObjectComponentType.ScriptedBehavior: return new ScriptedBehavior();
                case GameObjectComponentType.Physics: return new Physics();
                case GameObjectComponentType.NetworkSync: return new NetworkSync();
                default: throw new InvalidDataException("Unknown component type " + _type);
            }
        }

        public virtual void ApplyMessage(NetBuffer _msg)
        {
            // Transform and NetworkSync do not override this method, so for them only the
            // sub-message byte is consumed and nothing changes.
            _msg.ReadByte();
        }

        internal abstract void Serialize(BinaryWriter _writer);
        internal abstract void Deserialize(BinaryReader _reader);

        internal virtual void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds)
        {
        }

        internal Component Clone()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The writer is flushed but not disposed, because disposing a BinaryWriter closes
                // its stream before the copy could read it back.
                BinaryWriter writer = new BinaryWriter(stream);
                Serialize(writer);
                writer.Flush();
                stream.Position = 0;
                // The copy starts from Create's defaults, which Deserialize then overwrites. Its
                // arrays and dictionary are new ones from Create, so it shares no mutable state
                // with the source. This also matters for ScriptedBehavior, whose Deserialize adds
                // entries without clearing first.
                Component copy = Create(ComponentType);
                copy.ComponentId = ComponentId;
                copy.Deserialize(new BinaryReader(stream));
                return copy;
            }
        }
    }

    //--------------------------------------------------------------------------
    public class Transform : Component
    {
        public Vector3 Position;
        /// <summary>
        /// Identity and a scale of one make a new transform neutral, and Position starts at zero.
        /// </summary>
        public Quaternion Orientation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.Transform; } }

        internal override void Serialize(BinaryWriter _writer)
        {
            _writer.Write(Position);
            // The orientation goes through Asset's helper as X, Y, Z, W, matching ReadQuaternion
            // in Deserialize.
            Asset.WriteQuaternion(_writer, Orientation);
            _writer.Write(Scale);
        }

        internal override void Deserialize(BinaryReader _reader)
        {
            Position = _reader.ReadVector3();
            Orientation = Asset.ReadQuaternion(_reader);
            Scale = _reader.ReadVector3();
        }
    }

    //--------------------------------------------------------------------------
    // A model or map renderer: sub-messages 0 (u16 asset id) and 2 (f32 opacity)
    public abstract class AssetRenderer : Component
    {
        public float Opacity = 1f;

        /// <summary>
        /// Each subclass maps this to its own id field, so the shared ApplyMessage, Serialize and
        /// UpdateAssetReferences work on ModelId or MapId.
        /// </summary>
        protected abstract ushort AssetId { get; set; }

        public override void ApplyMessage(NetBuffer _msg)
        {
            // Codes other than 0 and 2 match no case, so they change nothing and read no value.
            switch (_msg.ReadByte())
            {
                case 0: AssetId = _msg.ReadUInt16(); break;
                case 2: Opacity = _msg.ReadSingle(); break;
            }
        }

        /// <summary>
        /// The stored layout is u16 asset id, then f32 opacity.
        /// </summary>
        internal override void Serialize(BinaryWriter _writer) { _writer.Write(AssetId); _writer.Write(Opacity); }
        internal override void Deserialize(BinaryReader _reader) { AssetId = _reader.ReadUInt16(); Opacity = _reader.ReadSingle(); }
        internal override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds) { AssetId = Asset.RemapAssetId(AssetId, _oldToNewIds); }
    }

    //--------------------------------------------------------------------------
    public class ModelRenderer : AssetRenderer
    {
        /// <summary>
        /// These give names to the same codes 0 and 2 that AssetRenderer's switch handles.
        /// </summary>
        public enum MessageType : byte { ModelId = 0, Opacity = 2 }

        public ushort ModelId = ushort.MaxValue;

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.ModelRenderer; } }
        protected override ushort AssetId { get { return ModelId; } set { ModelId = value; } }
    }

    //--------------------------------------------------------------------------
    public class MapRenderer : AssetRenderer
    {
        public enum MessageType : byte { MapId = 0, Opacity = 2 }

        public ushort MapId = ushort.MaxValue;

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.MapRenderer; } }
        protected override ushort AssetId { get { return MapId; } set { MapId = value; } }
    }

    //--------------------------------------------------------------------------
    public class Camera : Component
    {
        public enum CameraProjectionMode : byte { Perspective, Orthographic }
        /// <summary>
        /// These codes are read by ApplyMessage below. A viewport position or size carries two f32
        /// values, X then Y.
        /// </summary>
        public enum MessageType : byte { ProjectionMode = 0, FOV = 1, OrthographicScale = 2, RenderViewportPosition = 3, RenderViewportSize = 4 }

        public CameraProjectionMode ProjectionMode = CameraProjectionMode.Perspective;
        public float FOV = 45f;
        public float OrthographicScale = 10f;
        public Vector2 RenderViewportPosition = Vector2.Zero;
        public Vector2 RenderViewportSize = Vector2.One;

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.CameraRenderer; } }

        public override void ApplyMessage(NetBuffer _msg)
        {
            switch ((MessageType)_msg.ReadByte())
            {
                case MessageType.ProjectionMode: ProjectionMode = (CameraProjectionMode)_msg.ReadByte(); break;
                case MessageType.FOV: FOV = _msg.ReadSingle(); break;
                case MessageType.OrthographicScale: OrthographicScale = _msg.ReadSingle(); break;
                // Argument order is left to right, so X is read before Y here and in Deserialize.
                case MessageType.RenderViewportPosition: RenderViewportPosition = new Vector2(_msg.ReadSingle(), _msg.ReadSingle()); break;
                case MessageType.RenderViewportSize: RenderViewportSize = new Vector2(_msg.ReadSingle(), _msg.ReadSingle()); break;
            }
        }

        /// <summary>
        /// The stored layout is u8 mode, f32 FOV, f32 scale, then the position and size as X, Y
        /// pairs: 25 bytes in all.
        /// </summary>
        internal override void Serialize(BinaryWriter _writer)
        {
            _writer.Write((byte)ProjectionMode);
            _writer.Write(FOV);
            _writer.Write(OrthographicScale);
            _writer.Write(RenderViewportPosition.X);
            _writer.Write(RenderViewportPosition.Y);
            _writer.Write(RenderViewportSize.X);
            _writer.Write(RenderViewportSize.Y);
        }

        internal override void Deserialize(BinaryReader _reader)
        {
            ProjectionMode = (CameraProjectionMode)_reader.ReadByte();
            FOV = _reader.ReadSingle();
            OrthographicScale = _reader.ReadSingle();
            RenderViewportPosition = new Vector2(_reader.ReadSingle(), _reader.ReadSingle());
            RenderViewportSize = new Vector2(_reader.ReadSingle(), _reader.ReadSingle());
        }
    }

    //--------------------------------------------------------------------------
    public class TextRenderer : Component
    {
        /// <summary>
        /// Opacity is code 3 here but 2 in AssetRenderer, so codes are only meaningful within one
        /// component type.
        /// </summary>
        public enum MessageType : byte { SetFontId = 0, SetText = 1, SetAlignment = 2, SetOpacity = 3 }

        public ushort FontId = ushort.MaxValue;
        public string Text = "";
        public TextAlignment Alignment = TextAlignment.Center;
        public float Opacity = 1f;

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.TextRenderer; } }

        public override void ApplyMessage(NetBuffer _msg)
        {
            switch ((MessageType)_msg.ReadByte())
            {
                case MessageType.SetFontId: FontId = _msg.ReadUInt16(); break;
                case MessageType.SetText: Text = _msg.ReadString(); break;
                case MessageType.SetAlignment: Alignment = (TextAlignment)_msg.ReadByte(); break;
                case MessageType.SetOpacity: Opacity = _msg.ReadSingle(); break;
            }
        }

        internal override void Serialize(BinaryWriter _writer)
        {
            _writer.Write(FontId);
            _writer.Write(Text);
            _writer.Write((byte)Alignment);
            _writer.Write(Opacity);
        }

        internal override void Deserialize(BinaryReader _reader)
        {
            FontId = _reader.ReadUInt16();
            Text = _reader.ReadString();
            Alignment = (TextAlignment)_reader.ReadByte();
            Opacity = _reader.ReadSingle();
        }

        /// <summary>
        /// The font is this component's only asset reference.
        /// </summary>
        internal override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds) { FontId = Asset.RemapAssetId(FontId, _oldToNewIds); }
    }

    //--------------------------------------------------------------------------
    // Property values set on the game object override the script's defaults
    public class ScriptedBehavior : Component
    {
        /// <summary>
        /// Code 1 is unused, so a sub-message of 1 matches no case and reads no value.
        /// </summary>
        public enum MessageType : byte { ScriptIdChanged = 0, ScriptPropertyReferenceAdded = 2, ScriptPropertyReferenceRemoved = 3, PropertyValueChanged = 4 }

        public ushort ScriptId = ushort.MaxValue;
        public Dictionary<ushort, ScriptPropertyValue> ScriptPropertyValuesById = new Dictionary<ushort, ScriptPropertyValue>();

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.ScriptedBehavior; } }

        public override void ApplyMessage(NetBuffer _msg)
        {
            switch ((MessageType)_msg.ReadByte())
            {
                case MessageType.ScriptIdChanged:
                    ScriptId = _msg.ReadUInt16();
                    // Changing the script drops every override, so none carries over to the new
                    // script.
                    ScriptPropertyValuesById.Clear();
                    break;
                case MessageType.ScriptPropertyReferenceAdded:
                // Added and changed are handled the same way: the property id is inserted or
                // overwritten.
                case MessageType.PropertyValueChanged:
                    {
                        ushort uiPropertyId = _msg.ReadUInt16();
                        // The wire order is u16 property id, u8 value type, then the value. The
                        // type byte is read while the call's arguments are evaluated, before Read
                        // runs.
                        ScriptPropertyValuesById[uiPropertyId] = ScriptPropertyValue.Read(_msg, (ScriptProperty.ScriptPropertyType)_msg.ReadByte());
                        break;
                    }
                case MessageType.ScriptPropertyReferenceRemoved:
                    // Removing an id that has no override does nothing.
                    ScriptPropertyValuesById.Remove(_msg.ReadUInt16());
                    break;
            }
        }

        internal override void Serialize(BinaryWriter _writer)
        {
            _writer.Write(ScriptId);
            // The stored layout is u16 script id, i32 count, then count pairs of u16 property id
            // and value.
            _writer.Write(ScriptPropertyValuesById.Count);
            foreach (KeyValuePair<ushort, ScriptPropertyValue> pair in ScriptPropertyValuesById)
            {
                _writer.Write(pair.Key);
                pair.Value.Serialize(_writer);
            }
        }

        internal override void Deserialize(BinaryReader _reader)
        {
            ScriptId = _reader.ReadUInt16();
            // A count of 0 or less reads nothing. Entries already in the dictionary stay unless a
            // read record has the same id.
            for (int i = _reader.ReadInt32(); i > 0; i--)
            {
                ushort uiPropertyId = _reader.ReadUInt16();
                ScriptPropertyValuesById[uiPropertyId] = ScriptPropertyValue.Deserialize(_reader);
            }
        }

        /// <summary>
        /// Only the script id is remapped here. Property values are left as they are.
        /// </summary>
        internal override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds) { ScriptId = Asset.RemapAssetId(ScriptId, _oldToNewIds); }
    }

    //--------------------------------------------------------------------------
    public class Physics : Component
    {
        public enum RigidBodyType : byte { Dynamic, Static, Kinematic, CharacterController }
        public enum PhysicsColliderType : byte { Box, Sphere, Capsule, Model, Map }
        public enum MessageType : byte
        {
            /// <summary>
            /// Codes 3 and 11 are unused and fall through the switch without reading.
            /// </summary>
            SetBodyType = 0, SetMass = 1, SetColliderType = 2, SetBoxSize = 4, SetSphereRadius = 5, SetCapsuleRadius = 6,
            SetCapsuleHeight = 7, SetModelId = 8, SetMapId = 9, SetTileSetId = 10, SetFreezePosition = 12, SetFreezeRotation = 13,
        }

        public RigidBodyType BodyType = RigidBodyType.Dynamic;
        public float Mass = 1f;
        public PhysicsColliderType ColliderType = PhysicsColliderType.Box;
        public Vector3 BoxSize = Vector3.One;
        public float SphereRadius = 1f;
        public float CapsuleRadius = 1f;
        public float CapsuleHeight = 2f;
        public ushort ModelId = ushort.MaxValue;
        public ushort MapId = ushort.MaxValue;
        public ushort TileSetId = ushort.MaxValue;
        /// <summary>
        /// One flag per axis, indexed 0 to 2.
        /// </summary>
        public bool[] FreezePosition = new bool[3];
        public bool[] FreezeRotation = new bool[3];

        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.Physics; } }

        public override void ApplyMessage(NetBuffer _msg)
        {
            switch ((MessageType)_msg.ReadByte())
            {
                case MessageType.SetBodyType: BodyType = (RigidBodyType)_msg.ReadByte(); break;
                case MessageType.SetMass: Mass = _msg.ReadSingle(); break;
                case MessageType.SetColliderType: ColliderType = (PhysicsColliderType)_msg.ReadByte(); break;
                case MessageType.SetBoxSize: BoxSize = _msg.ReadVector3(); break;
                case MessageType.SetSphereRadius: SphereRadius = _msg.ReadSingle(); break;
                case MessageType.SetCapsuleRadius: CapsuleRadius = _msg.ReadSingle(); break;
                case MessageType.SetCapsuleHeight: CapsuleHeight = _msg.ReadSingle(); break;
                case MessageType.SetModelId: ModelId = _msg.ReadUInt16(); break;
                case MessageType.SetMapId: MapId = _msg.ReadUInt16(); break;
                case MessageType.SetTileSetId: TileSetId = _msg.ReadUInt16(); break;
                // The payload is a u8 axis followed by a u8 flag, where any nonzero value means
                // true. An axis above 2 throws IndexOutOfRangeException.
                case MessageType.SetFreezePosition: { int iAxis = _msg.ReadByte(); FreezePosition[iAxis] = _msg.ReadByte() != 0; break; }
                case MessageType.SetFreezeRotation: { int iAxis = _msg.ReadByte(); FreezeRotation[iAxis] = _msg.ReadByte() != 0; break; }
            }
        }

        internal override void Serialize(BinaryWriter _writer)
        {
            _writer.Write((byte)BodyType);
            _writer.Write(Mass);
            _writer.Write((byte)ColliderType);
            _writer.Write(BoxSize);
            _writer.Write(SphereRadius);
            _writer.Write(CapsuleRadius);
            _writer.Write(CapsuleHeight);
            _writer.Write(ModelId);
            _writer.Write(MapId);
            _writer.Write(TileSetId);
            // The flags are interleaved per axis (position 0, rotation 0, position 1 and so on)
            // for six bools, and Deserialize's loop must keep the same order.
            for (int i = 0; i < 3; i++) { _writer.Write(FreezePosition[i]); _writer.Write(FreezeRotation[i]); }
        }

        internal override void Deserialize(BinaryReader _reader)
        {
            BodyType = (RigidBodyType)_reader.ReadByte();
            Mass = _reader.ReadSingle();
            ColliderType = (PhysicsColliderType)_reader.ReadByte();
            BoxSize = _reader.ReadVector3();
            SphereRadius = _reader.ReadSingle();
            CapsuleRadius = _reader.ReadSingle();
            CapsuleHeight = _reader.ReadSingle();
            ModelId = _reader.ReadUInt16();
            MapId = _reader.ReadUInt16();
            TileSetId = _reader.ReadUInt16();
            for (int i = 0; i < 3; i++) { FreezePosition[i] = _reader.ReadBoolean(); FreezeRotation[i] = _reader.ReadBoolean(); }
        }

        /// <summary>
        /// All three ids are remapped, whichever collider type is selected.
        /// </summary>
        internal override void UpdateAssetReferences(Dictionary<ushort, ushort> _oldToNewIds)
        {
            ModelId = Asset.RemapAssetId(ModelId, _oldToNewIds);
            MapId = Asset.RemapAssetId(MapId, _oldToNewIds);
            TileSetId = Asset.RemapAssetId(TileSetId, _oldToNewIds);
        }
    }

    //--------------------------------------------------------------------------
    // Marks a game object as synchronized over the network; it has no settings
    public class NetworkSync : Component
    {
        /// <summary>
        /// Serialize writes no bytes, so its stored form is empty and Clone gives a plain new
        /// instance.
        /// </summary>
        public override GameObjectComponentType ComponentType { get { return GameObjectComponentType.NetworkSync; } }

        internal override void Serialize(BinaryWriter _writer) { }
        internal override void Deserialize(BinaryReader _reader) { }
    }
}
