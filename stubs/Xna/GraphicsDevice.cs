// Stand-in of XNA 4: GraphicsDevice (a System.Drawing back buffer shown on the game form), Viewport, render states, 3D types accepted and drawing nothing.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum GraphicsProfile { Reach, HiDef }
    public enum SurfaceFormat { Color, Bgr565, Bgra5551, Bgra4444, Dxt1, Dxt3, Dxt5, NormalizedByte2, NormalizedByte4, Rgba1010102, Rg32, Rgba64, Alpha8, Single, Vector2, Vector4, HalfSingle, HalfVector2, HalfVector4, HdrBlendable }
    public enum DepthFormat { None, Depth16, Depth24, Depth24Stencil8 }
    public enum RenderTargetUsage { DiscardContents, PreserveContents, PlatformContents }
    [Flags] public enum ClearOptions { Target = 1, DepthBuffer = 2, Stencil = 4 }
    public enum PrimitiveType { TriangleList, TriangleStrip, LineList, LineStrip }
    public enum CullMode { None, CullClockwiseFace, CullCounterClockwiseFace }
    public enum FillMode { Solid, WireFrame }
    public enum TextureFilter { Linear, Point, Anisotropic, LinearMipPoint, PointMipLinear, MinLinearMagPointMipLinear, MinLinearMagPointMipPoint, MinPointMagLinearMipLinear, MinPointMagLinearMipPoint }
    public enum TextureAddressMode { Wrap, Clamp, Mirror }
    public enum Blend { One, Zero, SourceColor, InverseSourceColor, SourceAlpha, InverseSourceAlpha, DestinationColor, InverseDestinationColor, DestinationAlpha, InverseDestinationAlpha, BlendFactor, InverseBlendFactor, SourceAlphaSaturation }
    public enum BlendFunction { Add, Subtract, ReverseSubtract, Min, Max }
    public enum CompareFunction { Always, Never, Less, LessEqual, Equal, GreaterEqual, Greater, NotEqual }

    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool IsDisposed { get; private set; }
        public event EventHandler<EventArgs> Disposing;

        public void Dispose()
        {
            if (IsDisposed) return;
            if (Disposing != null) Disposing(this, EventArgs.Empty);
            Dispose(true);
            IsDisposed = true;
        }

        protected virtual void Dispose(bool _bDisposing) { }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public SurfaceFormat BackBufferFormat { get; set; }
        public DepthFormat DepthStencilFormat { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public bool IsFullScreen { get; set; }
        public int MultiSampleCount { get; set; }
        public RenderTargetUsage RenderTargetUsage { get; set; }
        public Rectangle Bounds { get { return new Rectangle(0, 0, BackBufferWidth, BackBufferHeight); } }
    }

    [Serializable]
    public struct Viewport
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public float MinDepth;
        public float MaxDepth;

        public Viewport(int _x, int _y, int _width, int _height) { X = _x; Y = _y; Width = _width; Height = _height; MinDepth = 0f; MaxDepth = 1f; }
        public Viewport(Rectangle _bounds) : this(_bounds.X, _bounds.Y, _bounds.Width, _bounds.Height) { }

        public Rectangle Bounds { get { return new Rectangle(X, Y, Width, Height); } set { X = value.X; Y = value.Y; Width = value.Width; Height = value.Height; } }
        public Rectangle TitleSafeArea { get { return Bounds; } }
        public float AspectRatio { get { return Width != 0 && Height != 0 ? (float)Width / Height : 0f; } }

        public Vector3 Project(Vector3 _source, Matrix _projection, Matrix _view, Matrix _world)
        {
            Matrix m = _world * _view * _projection;
            Vector3 v = Vector3.Transform(_source, m);
            float w = _source.X * m.M14 + _source.Y * m.M24 + _source.Z * m.M34 + m.M44;
            if (Math.Abs(w - 1f) > float.Epsilon) v /= w;
            return new Vector3((v.X + 1f) * 0.5f * Width + X, (-v.Y + 1f) * 0.5f * Height + Y, v.Z * (MaxDepth - MinDepth) + MinDepth);
        }

        public Vector3 Unproject(Vector3 _source, Matrix _projection, Matrix _view, Matrix _world)
        {
            Matrix m = Matrix.Invert(_world * _view * _projection);
            _source.X = (_source.X - X) / Width * 2f - 1f;
            _source.Y = -((_source.Y - Y) / Height * 2f - 1f);
            _source.Z = (_source.Z - MinDepth) / (MaxDepth - MinDepth);
            Vector3 v = Vector3.Transform(_source, m);
            float w = _source.X * m.M14 + _source.Y * m.M24 + _source.Z * m.M34 + m.M44;
            if (Math.Abs(w - 1f) > float.Epsilon) v /= w;
            return v;
        }

        public override string ToString() { return "{X:" + X + " Y:" + Y + " Width:" + Width + " Height:" + Height + " MinDepth:" + MinDepth + " MaxDepth:" + MaxDepth + "}"; }
    }

    public class BlendState : GraphicsResource
    {
        public static readonly BlendState Additive = new BlendState { Name = "BlendState.Additive", ColorSourceBlend = Blend.SourceAlpha, AlphaSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.One, AlphaDestinationBlend = Blend.One };
        public static readonly BlendState AlphaBlend = new BlendState { Name = "BlendState.AlphaBlend", ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };
        public static readonly BlendState NonPremultiplied = new BlendState { Name = "BlendState.NonPremultiplied", ColorSourceBlend = Blend.SourceAlpha, AlphaSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };
        public static readonly BlendState Opaque = new BlendState { Name = "BlendState.Opaque", ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.Zero, AlphaDestinationBlend = Blend.Zero };

        public BlendState() { ColorSourceBlend = Blend.One; AlphaSourceBlend = Blend.One; ColorDestinationBlend = Blend.Zero; AlphaDestinationBlend = Blend.Zero; BlendFactor = Color.White; MultiSampleMask = -1; }

        public Blend ColorSourceBlend { get; set; }
        public Blend ColorDestinationBlend { get; set; }
        public BlendFunction ColorBlendFunction { get; set; }
        public Blend AlphaSourceBlend { get; set; }
        public Blend AlphaDestinationBlend { get; set; }
        public BlendFunction AlphaBlendFunction { get; set; }
        public Color BlendFactor { get; set; }
        public int MultiSampleMask { get; set; }
    }

    public class DepthStencilState : GraphicsResource
    {
        public static readonly DepthStencilState Default = new DepthStencilState { Name = "DepthStencilState.Default" };
        public static readonly DepthStencilState DepthRead = new DepthStencilState { Name = "DepthStencilState.DepthRead", DepthBufferWriteEnable = false };
        public static readonly DepthStencilState None = new DepthStencilState { Name = "DepthStencilState.None", DepthBufferEnable = false, DepthBufferWriteEnable = false };

        public DepthStencilState() { DepthBufferEnable = true; DepthBufferWriteEnable = true; DepthBufferFunction = CompareFunction.LessEqual; }

        public bool DepthBufferEnable { get; set; }
        public bool DepthBufferWriteEnable { get; set; }
        public CompareFunction DepthBufferFunction { get; set; }
        public bool StencilEnable { get; set; }
    }

    public class RasterizerState : GraphicsResource
    {
        public static readonly RasterizerState CullNone = new RasterizerState { Name = "RasterizerState.CullNone", CullMode = CullMode.None };
        public static readonly RasterizerState CullClockwise = new RasterizerState { Name = "RasterizerState.CullClockwise", CullMode = CullMode.CullClockwiseFace };
        public static readonly RasterizerState CullCounterClockwise = new RasterizerState { Name = "RasterizerState.CullCounterClockwise", CullMode = CullMode.CullCounterClockwiseFace };

        public RasterizerState() { CullMode = CullMode.CullCounterClockwiseFace; FillMode = FillMode.Solid; MultiSampleAntiAlias = true; }

        public CullMode CullMode { get; set; }
        public FillMode FillMode { get; set; }
        public bool ScissorTestEnable { get; set; }
        public float DepthBias { get; set; }
        public float SlopeScaleDepthBias { get; set; }
        public bool MultiSampleAntiAlias { get; set; }
    }

    public class SamplerState : GraphicsResource
    {
        public static readonly SamplerState AnisotropicClamp = Create("AnisotropicClamp", TextureFilter.Anisotropic, TextureAddressMode.Clamp);
        public static readonly SamplerState AnisotropicWrap = Create("AnisotropicWrap", TextureFilter.Anisotropic, TextureAddressMode.Wrap);
        public static readonly SamplerState LinearClamp = Create("LinearClamp", TextureFilter.Linear, TextureAddressMode.Clamp);
        public static readonly SamplerState LinearWrap = Create("LinearWrap", TextureFilter.Linear, TextureAddressMode.Wrap);
        public static readonly SamplerState PointClamp = Create("PointClamp", TextureFilter.Point, TextureAddressMode.Clamp);
        public static readonly SamplerState PointWrap = Create("PointWrap", TextureFilter.Point, TextureAddressMode.Wrap);

        static SamplerState Create(string _strName, TextureFilter _filter, TextureAddressMode _address)
        {
            return new SamplerState { Name = "SamplerState." + _strName, Filter = _filter, AddressU = _address, AddressV = _address, AddressW = _address };
        }

        public SamplerState() { Filter = TextureFilter.Linear; MaxAnisotropy = 4; }

        public TextureFilter Filter { get; set; }
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
        public TextureAddressMode AddressW { get; set; }
        public int MaxAnisotropy { get; set; }
        public int MaxMipLevel { get; set; }
        public float MipMapLevelOfDetailBias { get; set; }
    }

    public sealed class SamplerStateCollection
    {
        readonly SamplerState[] maStates = new SamplerState[16];

        internal SamplerStateCollection() { for (int i = 0; i < maStates.Length; i++) maStates[i] = SamplerState.LinearWrap; }

        public SamplerState this[int _index] { get { return maStates[_index]; } set { maStates[_index] = value; } }
    }

    public sealed class TextureCollection
    {
        readonly Texture[] maTextures = new Texture[16];

        internal TextureCollection() { }

        public Texture this[int _index] { get { return maTextures[_index]; } set { maTextures[_index] = value; } }
    }

    public class GraphicsDevice : IDisposable
    {
        readonly System.Windows.Forms.Form mForm;
        Bitmap mBackBuffer;
        System.Drawing.Graphics mGraphics;
        RenderTarget2D mRenderTarget;
        Viewport mViewport;

        internal GraphicsDevice(System.Windows.Forms.Form _form)
        {
            mForm = _form;
            PresentationParameters = new PresentationParameters();
            SamplerStates = new SamplerStateCollection();
            Textures = new TextureCollection();
            BlendState = BlendState.Opaque;
            DepthStencilState = DepthStencilState.Default;
            RasterizerState = RasterizerState.CullCounterClockwise;
            BlendFactor = Color.White;
            GraphicsProfile = GraphicsProfile.Reach;
            ResizeBackBuffer();
            var form = _form as GameForm;
            if (form != null) form.Device = this;
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public GraphicsProfile GraphicsProfile { get; private set; }
        public SamplerStateCollection SamplerStates { get; private set; }
        public TextureCollection Textures { get; private set; }
        public BlendState BlendState { get; set; }
        public DepthStencilState DepthStencilState { get; set; }
        public RasterizerState RasterizerState { get; set; }
        public Color BlendFactor { get; set; }
        public Rectangle ScissorRectangle { get; set; }
        public bool IsDisposed { get; private set; }

        public Viewport Viewport { get { return mViewport; } set { mViewport = value; } }

        public event EventHandler<EventArgs> DeviceReset;

        // The surface SpriteBatch and Clear draw on (null while a render target is set: drawn nowhere)
        internal System.Drawing.Graphics Target { get { return mRenderTarget == null ? mGraphics : null; } }

        // Follows the form's client size; true when the back buffer changed
        internal bool ResizeBackBuffer()
        {
            System.Drawing.Size size = mForm.ClientSize;
            if (size.Width <= 0 || size.Height <= 0) return false;
            if (mBackBuffer != null && mBackBuffer.Width == size.Width && mBackBuffer.Height == size.Height) return false;
            if (mGraphics != null) mGraphics.Dispose();
            if (mBackBuffer != null) mBackBuffer.Dispose();
            mBackBuffer = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            mGraphics = System.Drawing.Graphics.FromImage(mBackBuffer);
            mGraphics.Clear(System.Drawing.Color.Black);
            PresentationParameters.BackBufferWidth = size.Width;
            PresentationParameters.BackBufferHeight = size.Height;
            PresentationParameters.DeviceWindowHandle = mForm.Handle;
            mViewport = new Viewport(0, 0, size.Width, size.Height);
            ScissorRectangle = mViewport.Bounds;
            if (DeviceReset != null) DeviceReset(this, EventArgs.Empty);
            return true;
        }

        internal void BeginFrame()
        {
            mRenderTarget = null;
        }

        public void Clear(Color _color)
        {
            System.Drawing.Graphics g = Target;
            if (g == null) return;
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            g.ResetTransform();
            g.ResetClip();
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(255, _color.R, _color.G, _color.B)))
                g.FillRectangle(brush, mViewport.X, mViewport.Y, mViewport.Width, mViewport.Height);
            g.Restore(state);
        }

        public void Clear(ClearOptions _options, Color _color, float _depth, int _stencil)
        {
            if ((_options & ClearOptions.Target) != 0) Clear(_color);
        }

        public void Clear(ClearOptions _options, Vector4 _color, float _depth, int _stencil) { Clear(_options, new Color(_color), _depth, _stencil); }

        public void SetRenderTarget(RenderTarget2D _renderTarget)
        {
            mRenderTarget = _renderTarget;
            mViewport = _renderTarget != null ? new Viewport(0, 0, _renderTarget.Width, _renderTarget.Height)
                : new Viewport(0, 0, PresentationParameters.BackBufferWidth, PresentationParameters.BackBufferHeight);
        }

        public void DrawUserPrimitives<T>(PrimitiveType _primitiveType, T[] _vertexData, int _vertexOffset, int _primitiveCount) where T : struct { }
        public void DrawUserIndexedPrimitives<T>(PrimitiveType _primitiveType, T[] _vertexData, int _vertexOffset, int _numVertices, short[] _indexData, int _indexOffset, int _primitiveCount) where T : struct { }
        public void DrawUserIndexedPrimitives<T>(PrimitiveType _primitiveType, T[] _vertexData, int _vertexOffset, int _numVertices, int[] _indexData, int _indexOffset, int _primitiveCount) where T : struct { }

        public void Present()
        {
            if (mBackBuffer == null || !mForm.IsHandleCreated || !mForm.Visible) return;
            using (System.Drawing.Graphics g = mForm.CreateGraphics()) PresentTo(g);
        }

        internal void PresentTo(System.Drawing.Graphics _g)
        {
            if (mBackBuffer == null) return;
            _g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            _g.DrawImageUnscaled(mBackBuffer, 0, 0);
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            if (mGraphics != null) mGraphics.Dispose();
            if (mBackBuffer != null) mBackBuffer.Dispose();
        }
    }

    [Serializable]
    public struct VertexPositionNormalTexture
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;

        public VertexPositionNormalTexture(Vector3 _position, Vector3 _normal, Vector2 _textureCoordinate) { Position = _position; Normal = _normal; TextureCoordinate = _textureCoordinate; }
    }

    [Serializable]
    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;

        public VertexPositionColor(Vector3 _position, Color _color) { Position = _position; Color = _color; }
    }

    [Serializable]
    public struct VertexPositionColorTexture
    {
        public Vector3 Position;
        public Color Color;
        public Vector2 TextureCoordinate;

        public VertexPositionColorTexture(Vector3 _position, Color _color, Vector2 _textureCoordinate) { Position = _position; Color = _color; TextureCoordinate = _textureCoordinate; }
    }

    [Serializable]
    public struct VertexPositionTexture
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public VertexPositionTexture(Vector3 _position, Vector2 _textureCoordinate) { Position = _position; TextureCoordinate = _textureCoordinate; }
    }

    public sealed class EffectPass
    {
        internal EffectPass(string _strName) { Name = _strName; }
        public string Name { get; private set; }
        public void Apply() { }
    }

    public sealed class EffectPassCollection : IEnumerable<EffectPass>
    {
        readonly List<EffectPass> mPasses = new List<EffectPass>();

        internal EffectPassCollection() { mPasses.Add(new EffectPass("Pass0")); }

        public int Count { get { return mPasses.Count; } }
        public EffectPass this[int _index] { get { return mPasses[_index]; } }
        public EffectPass this[string _strName] { get { return mPasses.Find(_p => _p.Name == _strName); } }
        public IEnumerator<EffectPass> GetEnumerator() { return mPasses.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return mPasses.GetEnumerator(); }
    }

    public sealed class EffectTechnique
    {
        internal EffectTechnique(string _strName) { Name = _strName; Passes = new EffectPassCollection(); }
        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
    }

    public sealed class EffectTechniqueCollection : IEnumerable<EffectTechnique>
    {
        readonly List<EffectTechnique> mTechniques = new List<EffectTechnique>();

        internal EffectTechniqueCollection() { mTechniques.Add(new EffectTechnique("Technique0")); }

        public int Count { get { return mTechniques.Count; } }
        public EffectTechnique this[int _index] { get { return mTechniques[_index]; } }
        public EffectTechnique this[string _strName] { get { return mTechniques.Count > 0 ? mTechniques[0] : null; } }
        public IEnumerator<EffectTechnique> GetEnumerator() { return mTechniques.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return mTechniques.GetEnumerator(); }
    }

    public sealed class EffectParameter
    {
        object mValue;

        internal EffectParameter(string _strName) { Name = _strName; }
        public string Name { get; private set; }

        public void SetValue(bool _value) { mValue = _value; }
        public void SetValue(int _value) { mValue = _value; }
        public void SetValue(float _value) { mValue = _value; }
        public void SetValue(float[] _value) { mValue = _value; }
        public void SetValue(Vector2 _value) { mValue = _value; }
        public void SetValue(Vector3 _value) { mValue = _value; }
        public void SetValue(Vector4 _value) { mValue = _value; }
        public void SetValue(Matrix _value) { mValue = _value; }
        public void SetValue(Matrix[] _value) { mValue = _value; }
        public void SetValue(Quaternion _value) { mValue = _value; }
        public void SetValue(Texture _value) { mValue = _value; }
        public void SetValue(string _value) { mValue = _value; }

        T Get<T>() { return mValue is T ? (T)mValue : default(T); }
        public bool GetValueBoolean() { return Get<bool>(); }
        public int GetValueInt32() { return Get<int>(); }
        public float GetValueSingle() { return Get<float>(); }
        public Vector2 GetValueVector2() { return Get<Vector2>(); }
        public Vector3 GetValueVector3() { return Get<Vector3>(); }
        public Vector4 GetValueVector4() { return Get<Vector4>(); }
        public Matrix GetValueMatrix() { return Get<Matrix>(); }
        public Texture2D GetValueTexture2D() { return Get<Texture2D>(); }
    }

    public sealed class EffectParameterCollection : IEnumerable<EffectParameter>
    {
        readonly Dictionary<string, EffectParameter> mParameters = new Dictionary<string, EffectParameter>();

        internal EffectParameterCollection() { }

        public int Count { get { return mParameters.Count; } }

        public EffectParameter this[string _strName]
        {
            get
            {
                EffectParameter parameter;
                if (!mParameters.TryGetValue(_strName, out parameter)) mParameters[_strName] = parameter = new EffectParameter(_strName);
                return parameter;
            }
        }

        public IEnumerator<EffectParameter> GetEnumerator() { return mParameters.Values.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return mParameters.Values.GetEnumerator(); }
    }

    public class Effect : GraphicsResource
    {
        public Effect(GraphicsDevice _graphicsDevice, byte[] _effectCode)
        {
            GraphicsDevice = _graphicsDevice;
            Techniques = new EffectTechniqueCollection();
            Parameters = new EffectParameterCollection();
            CurrentTechnique = Techniques[0];
        }

        protected Effect(Effect _cloneSource) : this(_cloneSource.GraphicsDevice, null) { }

        public EffectTechnique CurrentTechnique { get; set; }
        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }

        public virtual Effect Clone() { return new Effect(this); }
        protected internal virtual void OnApply() { }
    }

    public sealed class DirectionalLight
    {
        public DirectionalLight() { Direction = Vector3.Down; DiffuseColor = Vector3.One; }
        public bool Enabled { get; set; }
        public Vector3 Direction { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 SpecularColor { get; set; }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice _graphicsDevice) : base(_graphicsDevice, null)
        {
            World = Matrix.Identity; View = Matrix.Identity; Projection = Matrix.Identity;
            DiffuseColor = Vector3.One; SpecularColor = Vector3.One; SpecularPower = 16f; Alpha = 1f;
            FogEnd = 1f;
            DirectionalLight0 = new DirectionalLight(); DirectionalLight1 = new DirectionalLight(); DirectionalLight2 = new DirectionalLight();
        }

        protected BasicEffect(BasicEffect _cloneSource) : this(_cloneSource.GraphicsDevice)
        {
            World = _cloneSource.World; View = _cloneSource.View; Projection = _cloneSource.Projection;
            DiffuseColor = _cloneSource.DiffuseColor; AmbientLightColor = _cloneSource.AmbientLightColor; EmissiveColor = _cloneSource.EmissiveColor;
            Alpha = _cloneSource.Alpha; Texture = _cloneSource.Texture; TextureEnabled = _cloneSource.TextureEnabled; VertexColorEnabled = _cloneSource.VertexColorEnabled;
            FogEnabled = _cloneSource.FogEnabled; FogColor = _cloneSource.FogColor; FogStart = _cloneSource.FogStart; FogEnd = _cloneSource.FogEnd;
            LightingEnabled = _cloneSource.LightingEnabled;
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public Vector3 EmissiveColor { get; set; }
        public Vector3 SpecularColor { get; set; }
        public float SpecularPower { get; set; }
        public float Alpha { get; set; }
        public Texture2D Texture { get; set; }
        public bool TextureEnabled { get; set; }
        public bool VertexColorEnabled { get; set; }
        public bool LightingEnabled { get; set; }
        public bool PreferPerPixelLighting { get; set; }
        public bool FogEnabled { get; set; }
        public Vector3 FogColor { get; set; }
        public float FogStart { get; set; }
        public float FogEnd { get; set; }
        public DirectionalLight DirectionalLight0 { get; private set; }
        public DirectionalLight DirectionalLight1 { get; private set; }
        public DirectionalLight DirectionalLight2 { get; private set; }

        public void EnableDefaultLighting()
        {
            LightingEnabled = true;
            AmbientLightColor = new Vector3(0.05333332f, 0.09882354f, 0.1819608f);
            DirectionalLight0.Enabled = DirectionalLight1.Enabled = DirectionalLight2.Enabled = true;
        }

        public override Effect Clone() { return new BasicEffect(this); }
    }
}
