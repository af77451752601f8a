/*
 * Draws one root Renderable once per camera. For each camera, Draw loads the view, projection,
 * ambient light and fog into the shared BasicEffect, resets the device states and the world stack,
 * and then calls the Renderable's Draw. That Draw calls back into SetTexture, SetColor, the
 * world-matrix stack and ApplyEffect for each thing it draws. Renderable also provides static ray
 * tests against a Primitive's triangles.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using CraftStudio.Render.Primitives;

namespace CraftStudio.Render
{
    /// <summary>
    /// Draws a single root Renderable through every camera, with one BasicEffect and a world matrix stack.
    /// </summary>
    internal class Renderer
    {
        public NuclearGame Game { get; private set; }
        public List<Camera.Camera> Cameras { get; private set; }
        public Camera.Camera CurrentCamera { get; private set; }
        public Renderable Renderable;

        public Color AmbientColor = new Color(128, 128, 128);
        public Color DiffuseColor = Color.White;
        public Color FogColor = Color.Black;

        public RasterizerState StrokeState { get; private set; }

        private BasicEffect mEffect;
        private Stack<Matrix> maWorldMatrices;

        public Renderer(NuclearGame _game, ContentManager _content)
        {
            Game = _game;
            Cameras = new List<Camera.Camera>();
            maWorldMatrices = new Stack<Matrix>();
            maWorldMatrices.Push(Matrix.Identity);

            StrokeState = new RasterizerState();
            StrokeState.CullMode = CullMode.None;
            // With no culling and a small negative depth bias, lines drawn with this state over
            // faces at the same depth are not hidden by them; Draw does not set this state itself.
            StrokeState.DepthBias = -0.0001f;

            mEffect = new BasicEffect(_game.GraphicsDevice);
        }

        public void Update(float _fElapsedTime)
        {
            if (Renderable != null)
            {
                Renderable.Update(_fElapsedTime);
            }
        }

        public void Draw()
        {
            foreach (Camera.Camera camera in Cameras)
            {
                CurrentCamera = camera;
                // The stack is reset for each camera so that matrices left pushed during one pass
                // do not carry into the next camera.
                maWorldMatrices.Clear();
                maWorldMatrices.Push(Matrix.Identity);

                mEffect.View = camera.ViewMatrix;
                mEffect.Projection = camera.ProjectionMatrix;
                mEffect.AmbientLightColor = AmbientColor.ToVector3();
                mEffect.FogEnabled = true;
                mEffect.FogColor = FogColor.ToVector3();
                // A far plane of 100 starts fog at 50 and makes it full at 100.
                mEffect.FogStart = camera.FarPlane * 0.5f;
                mEffect.FogEnd = camera.FarPlane;

                Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;
                Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                Game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;

                if (Renderable != null)
                {
                    Renderable.Draw();
                }
            }
        }

        public void SetTexture(Texture2D _texture)
        {
            mEffect.Texture = _texture;
            mEffect.TextureEnabled = _texture != null;
        }

        public void SetColor(Color _color, float _fOpacity)
        {
            // Each channel is multiplied by the renderer-wide DiffuseColor, and white leaves the
            // color unchanged.
            mEffect.DiffuseColor = _color.ToVector3() * DiffuseColor.ToVector3();
            mEffect.Alpha = _fOpacity;
        }

        public void ApplyEffect()
        {
            mEffect.World = maWorldMatrices.Peek();
            // Effect parameters reach the device only here, so texture, color and world matrix
            // must be set before this call, and the primitive drawn after it.
            mEffect.CurrentTechnique.Passes[0].Apply();
        }

        public void PushWorldMatrix(Matrix _matrix)
        {
            // XNA multiplies row vectors, so the local matrix applies before the parent's: a child
            // translation T under a parent rotation R moves a vertex by T, then rotates it by R.
            maWorldMatrices.Push(_matrix * maWorldMatrices.Peek());
        }

        public void PushAbsoluteWorldMatrix(Matrix _matrix)
        {
            maWorldMatrices.Push(_matrix);
        }

        public void PopWorldMatrix()
        {
            // Each push needs one matching pop; popping the identity base leaves nothing for Peek,
            // which then throws.
            maWorldMatrices.Pop();
        }

        public Matrix GetCurrentWorldMatrix()
        {
            return maWorldMatrices.Peek();
        }
    }

    /// <summary>
    /// Something the Renderer draws and the editors pick with a ray.
    /// </summary>
    internal abstract class Renderable
    {
        public Renderer Renderer { get; private set; }

        public Renderable(Renderer _renderer)
        {
            Renderer = _renderer;
        }

        public virtual void Update(float _fElapsedTime)
        {
        }

        public abstract void Draw();

        public abstract bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal);

        /// <summary>
        /// Nearest hit of the ray on the primitive's triangles (Möller–Trumbore), distance in ray units.
        /// </summary>
        public static bool RayIntersectsPrimitive(ref Ray _ray, Primitive _primitive, out float _fDistance)
        {
            _fDistance = float.MaxValue;
            // Only triangle indices are tested, so line-only primitives never hit, and the ray
            // must be given in the primitive's local space.
            for (int i = 0; i + 2 < _primitive.Indices.Length; i += 3)
            {
                float fDistance;
                if (RayIntersectsTriangle(ref _ray, _primitive.Vertices[_primitive.Indices[i]].Position,
                    _primitive.Vertices[_primitive.Indices[i + 1]].Position, _primitive.Vertices[_primitive.Indices[i + 2]].Position, out fDistance)
                    && fDistance < _fDistance)
                {
                    _fDistance = fDistance;
                }
            }
            return _fDistance != float.MaxValue;
        }

        public static bool RayIntersectsTriangle(ref Ray _ray, Vector3 _v0, Vector3 _v1, Vector3 _v2, out float _fDistance)
        {
            _fDistance = 0f;
            Vector3 vEdge1 = _v1 - _v0;
            Vector3 vEdge2 = _v2 - _v0;
            Vector3 vP = Vector3.Cross(_ray.Direction, vEdge2);
            float fDet = Vector3.Dot(vEdge1, vP);
            // A near-zero determinant means the ray is parallel to the triangle or the triangle
            // has zero area; testing its absolute value lets both faces be hit.
            if (Math.Abs(fDet) < 1e-9f) return false;

            float fInvDet = 1f / fDet;
            Vector3 vT = _ray.Position - _v0;
            float fU = Vector3.Dot(vT, vP) * fInvDet;
            // u and v are barycentric weights along the two edges, and the hit is inside only if
            // both are non-negative and u + v is at most 1.
            if (fU < 0f || fU > 1f) return false;

            Vector3 vQ = Vector3.Cross(vT, vEdge1);
            float fV = Vector3.Dot(_ray.Direction, vQ) * fInvDet;
            if (fV < 0f || fU + fV > 1f) return false;

            _fDistance = Vector3.Dot(vEdge2, vQ) * fInvDet;
            return _fDistance >= 0f;
        }
    }
}
