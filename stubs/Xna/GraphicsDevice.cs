// Stand-in of XNA 4: GraphicsDevice (a System.Drawing back buffer shown on the game form), Viewport, render states, 3D types accepted and drawing nothing.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SurfaceFormat { Color }
    public enum PrimitiveType { TriangleList, LineList }
    public enum CullMode { None, CullClockwiseFace, CullCounterClockwiseFace }
    public enum TextureFilter { Linear, Point }

    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; internal set; }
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

        public Rectangle Bounds { get { return new Rectangle(X, Y, Width, Height); } }
        public float AspectRatio { get { return Width != 0 && Height != 0 ? (float)Width / Height : 0f; } }

        public Vector3 Project(Vector3 _source, Matrix _projection, Matrix _view, Matrix _world)
        {
            Matrix m = _world * _view * _projection;
            Vector3 v = Vector3.Transform(_source, m);
            float w = _source.X * m.M14 + _source.Y * m.M24 + _source.Z * m.M34 + m.M44;
            if (Math.Abs(w - 1f) > float.Epsilon) v /= w;
            return new Vector3((v.X + 1f) * 0.5f * Width + X, (-v.Y + 1f) * 0.5f * Height + Y, v.Z * (MaxDepth - MinDepth) + MinDepth);
        }

        public override string ToString() { return "{X:" + X + " Y:" + Y + " Width:" + Width + " Height:" + Height + " MinDepth:" + MinDepth + " MaxDepth:" + MaxDepth + "}"; }
    }

    public class BlendState : GraphicsResource
    {
        /// <summary>
        /// These three instances carry no blend settings in this stub, so they differ only by
        /// reference; XNA's BlendState holds source, destination and function values for colour and
        /// alpha.
        /// </summary>
        public static readonly BlendState AlphaBlend = new BlendState();
        public static readonly BlendState NonPremultiplied = new BlendState();
        public static readonly BlendState Opaque = new BlendState();
    }

    public class DepthStencilState : GraphicsResource
    {
        /// <summary>
        /// No depth or stencil settings exist in this stub, so Default and None differ only by
        /// reference, unlike XNA, where Default enables depth testing and writing and None turns
        /// both off.
        /// </summary>
        public static readonly DepthStencilState Default = new DepthStencilState();
        public static readonly DepthStencilState None = new DepthStencilState();
    }

    public class RasterizerState : GraphicsResource
    {
        public static readonly RasterizerState CullNone = new RasterizerState { CullMode = CullMode.None };
        public static readonly RasterizerState CullClockwise = new RasterizerState { CullMode = CullMode.CullClockwiseFace };
        public static readonly RasterizerState CullCounterClockwise = new RasterizerState { CullMode = CullMode.CullCounterClockwiseFace };

        public RasterizerState() { CullMode = CullMode.CullCounterClockwiseFace; }

        public CullMode CullMode { get; set; }
        public bool ScissorTestEnable { get; set; }
        public float DepthBias { get; set; }
    }

    public class SamplerState : GraphicsResource
    {
        /// <summary>
        /// This stub stores only the filter, so LinearClamp matches LinearWrap and PointClamp
        /// matches PointWrap; XNA's SamplerState also sets AddressU, AddressV and AddressW to clamp
        /// or wrap.
        /// </summary>
        public static readonly SamplerState LinearClamp = new SamplerState { Filter = TextureFilter.Linear };
        public static readonly SamplerState LinearWrap = new SamplerState { Filter = TextureFilter.Linear };
        public static readonly SamplerState PointClamp = new SamplerState { Filter = TextureFilter.Point };
        public static readonly SamplerState PointWrap = new SamplerState { Filter = TextureFilter.Point };

        public SamplerState() { Filter = TextureFilter.Linear; }

        public TextureFilter Filter { get; set; }
    }

    public sealed class SamplerStateCollection
    {
        readonly SamplerState[] maStates = new SamplerState[16];

        internal SamplerStateCollection() { for (int i = 0; i < maStates.Length; i++) maStates[i] = SamplerState.LinearWrap; }

        public SamplerState this[int _index] { get { return maStates[_index]; } set { maStates[_index] = value; } }
    }

    public class GraphicsDevice : IDisposable
    {
        readonly System.Windows.Forms.Form mForm;
        Bitmap mBackBuffer;
        System.Drawing.Graphics mGraphics;
        Viewport mViewport;

        internal GraphicsDevice(System.Windows.Forms.Form _form)
        {
            mForm = _form;
            SamplerStates = new SamplerStateCollection();
            BlendState = BlendState.Opaque;
            DepthStencilState = DepthStencilState.Default;
            RasterizerState = RasterizerState.CullCounterClockwise;
            ResizeBackBuffer();
            var form = _form as GameForm;
            if (form != null) form.Device = this;
        }

        public SamplerStateCollection SamplerStates { get; private set; }
        public BlendState BlendState { get; set; }
        public DepthStencilState DepthStencilState { get; set; }
        public RasterizerState RasterizerState { get; set; }
        public Rectangle ScissorRectangle { get; set; }
        public bool IsDisposed { get; private set; }

        public Viewport Viewport { get { return mViewport; } set { mViewport = value; } }

        public event EventHandler<EventArgs> DeviceReset;

        // The surface SpriteBatch draws on
        internal System.Drawing.Graphics Target { get { return mGraphics; } }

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
            IntPtr hWnd = mForm.Handle;  // creates the form's window now if it has none yet
            mViewport = new Viewport(0, 0, size.Width, size.Height);
            ScissorRectangle = mViewport.Bounds;
            if (DeviceReset != null) DeviceReset(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// The three draw calls do nothing in this stub, so 3D primitives never reach the back
        /// buffer; XNA's GraphicsDevice draws them with the applied effect and render states.
        /// </summary>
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

    public sealed class EffectPass
    {
        internal EffectPass() { }
        /// <summary>
        /// Apply does nothing in this stub; in XNA it sets the pass's shaders and parameters on the
        /// device before drawing.
        /// </summary>
        public void Apply() { }
    }

    public sealed class EffectPassCollection : IEnumerable<EffectPass>
    {
        readonly List<EffectPass> mPasses = new List<EffectPass>();

        internal EffectPassCollection() { mPasses.Add(new EffectPass()); }

        public EffectPass this[int _index] { get { return mPasses[_index]; } }
        public IEnumerator<EffectPass> GetEnumerator() { return mPasses.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return mPasses.GetEnumerator(); }
    }

    public sealed class EffectTechnique
    {
        internal EffectTechnique() { Passes = new EffectPassCollection(); }
        public EffectPassCollection Passes { get; private set; }
    }

    public sealed class EffectTechniqueCollection : IEnumerable<EffectTechnique>
    {
        readonly List<EffectTechnique> mTechniques = new List<EffectTechnique>();

        internal EffectTechniqueCollection() { mTechniques.Add(new EffectTechnique()); }

        public EffectTechnique this[int _index] { get { return mTechniques[_index]; } }
        public IEnumerator<EffectTechnique> GetEnumerator() { return mTechniques.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return mTechniques.GetEnumerator(); }
    }

    public class Effect : GraphicsResource
    {
        /// <summary>
        /// This stub ignores _effectCode and always builds one technique holding one pass; XNA
        /// creates the effect and its techniques from the compiled bytecode.
        /// </summary>
        public Effect(GraphicsDevice _graphicsDevice, byte[] _effectCode)
        {
            GraphicsDevice = _graphicsDevice;
            Techniques = new EffectTechniqueCollection();
            CurrentTechnique = Techniques[0];
        }

        public EffectTechnique CurrentTechnique { get; set; }
        public EffectTechniqueCollection Techniques { get; private set; }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice _graphicsDevice) : base(_graphicsDevice, null)
        {
            World = Matrix.Identity; View = Matrix.Identity; Projection = Matrix.Identity;
            DiffuseColor = Vector3.One; Alpha = 1f;
            FogEnd = 1f;
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public float Alpha { get; set; }
        public Texture2D Texture { get; set; }
        public bool TextureEnabled { get; set; }
        public bool FogEnabled { get; set; }
        public Vector3 FogColor { get; set; }
        public float FogStart { get; set; }
        public float FogEnd { get; set; }
    }
}
