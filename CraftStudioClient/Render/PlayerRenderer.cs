/*
 * Draws a player in the 3D view as a wireframe box with a name label above it. Draw pushes a world
 * transform, draws the box's line list and pops the transform. DrawText projects a point one unit
 * above Position into the current camera's viewport and draws the label centred there, shrinking
 * it with distance. RayHitTest always reports a miss.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using Microsoft.Xna.Framework.Input;
using CraftStudio.Project;
using CraftStudio.Render.Primitives;

namespace CraftStudio.Render
{
    class PlayerRenderer : Renderable
    {
        public Vector3				Position;
		public Quaternion			Orientation;

		string			mstrText;
		CraftStudio.Render.Primitives.Box				mCube;
        
        public PlayerRenderer(Renderer _renderer, string _strText)
			: base(_renderer)
		{
			mstrText = _strText;
            mCube = new CraftStudio.Render.Primitives.Box(Vector3.One, Vector2.One * 0.8f);
		}

        public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal)
        {
            _fDistance = float.MaxValue;
            _vNormal = Vector3.Zero;
            return false;
        }

		public override void Draw()
		{
		    // XNA multiplies row vectors, so the leftmost matrix acts first: shift the box half a
		    // unit forward, rotate it by Orientation, then move it to Position. The offset turns
		    // with the player.
		    Renderer.PushWorldMatrix(Matrix.CreateTranslation(Vector3.Forward*0.5f) *
		                             Matrix.CreateFromQuaternion(Orientation)*
		                             Matrix.CreateTranslation(Position));

		    Renderer.ApplyEffect();
		    
		    // Each line takes two indices, so the primitive count is half the index count: 24
		    // indices give 12 lines.
		    Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineList, mCube.Vertices, 0, mCube.Vertices.Length, mCube.LineIndices, 0, mCube.LineIndices.Length / 2);
		 
		    // Matches the push above, so later renderables don't inherit this transform.
		    Renderer.PopWorldMatrix();
		}

		public void DrawText()
		{
		    UIFont font = ((CraftStudioClient) Renderer.Game).UIStyle.LargeFont;

		    // Identity world matrix, since Position is already in world space.
		    Vector3 p = Renderer.CurrentCamera.Viewport.Project(Position + new Vector3(0, 1.0f, 0),
		                                                        Renderer.CurrentCamera.ProjectionMatrix,
		                                                        Renderer.CurrentCamera.ViewMatrix, Matrix.Identity);
		    // Subtracting the viewport's origin makes the point relative to its top-left corner.
		    Vector2 p2 = new Vector2(p.X, p.Y) -
		                 new Vector2(Renderer.CurrentCamera.Viewport.Bounds.X, Renderer.CurrentCamera.Viewport.Bounds.Y);
		    
			// Skips points whose projected depth is at or beyond 1.
			if (p.Z < 1)
		    {
				// Scale is 5 divided by the camera distance, with a floor of 0.3: at 10 units it
				// is 0.5, and at 20 units 0.25 is raised to 0.3.
				float fScale = Math.Max(0.3f, 5.0f / (Position - Renderer.CurrentCamera.Position).Length());
		        // Half the measured string size is used as the origin, so the text centres on p2.
		        Renderer.Game.SpriteBatch.DrawString(font, mstrText, p2, Color.White, 0.0f, font.MeasureString(mstrText) / 2,
		                                    fScale, SpriteEffects.None, 0.0f);
		    }
		}
    }
}
