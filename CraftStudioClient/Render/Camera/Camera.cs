/*
 * Camera keeps plain public fields that callers set directly, and ViewMatrix and ProjectionMatrix
 * are recomputed from them on every read. ComputeScreenRay combines the two matrices to turn a
 * window pixel into a world-space picking ray.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CraftStudio.Render.Camera
{
    internal enum ProjectionMode
    {
        Perspective,
        Orthographic
    }

    /// <summary>
    /// A point of view: position, orientation, projection and the screen viewport it draws into.
    /// </summary>
    internal class Camera
    {
        public Vector3 Position;
        public Quaternion Orientation = Quaternion.Identity;
        public float FOV = MathHelper.PiOver4;
        public float NearPlane = 0.1f;
        public float FarPlane = 1000f;
        public float OrthographicScale = 10f;
        public Viewport Viewport;
        public ProjectionMode ProjectionMode = ProjectionMode.Perspective;
        /// <summary>
        /// When set, this replaces the computed projection and ProjectionMode, FOV, the planes and
        /// OrthographicScale have no effect on it.
        /// </summary>
        public Matrix? CustomProjectionMatrix;

        public Camera()
        {
            // A 1×1 viewport keeps the aspect ratio and the screen-ray math finite until a real
            // viewport is assigned.
            Viewport = new Viewport(0, 0, 1, 1);
        }

        public Matrix ViewMatrix
        {
            // The camera's world transform is rotation then translation; its inverse maps world
            // space into camera space.
            get { return Matrix.Invert(Matrix.CreateFromQuaternion(Orientation) * Matrix.CreateTranslation(Position)); }
        }

        public Matrix ProjectionMatrix
        {
            get
            {
                if (CustomProjectionMatrix.HasValue)
                {
                    return CustomProjectionMatrix.Value;
                }

                // A zero-height viewport falls back to a square aspect ratio.
                float fAspectRatio = Viewport.Height > 0 ? (float)Viewport.Width / Viewport.Height : 1f;
                if (ProjectionMode == ProjectionMode.Orthographic)
                {
                    // OrthographicScale is the visible height in world units and the width follows
                    // the aspect ratio: an 800×600 viewport with scale 10 shows 13.33 by 10 units.
                    return Matrix.CreateOrthographic(OrthographicScale * fAspectRatio, OrthographicScale, NearPlane, FarPlane);
                }
                return Matrix.CreatePerspectiveFieldOfView(FOV, fAspectRatio, NearPlane, FarPlane);
            }
        }

        /// <summary>
        /// Ray from the camera through a point given in screen (window) coordinates, inside Viewport.
        /// </summary>
        public Ray ComputeScreenRay(Point _point)
        {
            // Maps the point to -1..1 across the viewport, with Y flipped so up is positive: with
            // Viewport.X at 100 and width 200, X = 200 gives 0, the center. Max(1) avoids a
            // division by zero.
            float fX = (_point.X - Viewport.X) / (float)System.Math.Max(1, Viewport.Width) * 2f - 1f;
            float fY = 1f - (_point.Y - Viewport.Y) / (float)System.Math.Max(1, Viewport.Height) * 2f;

            Matrix inverse = Matrix.Invert(ViewMatrix * ProjectionMatrix);
            // Depth 0 is the near plane and 1 the far plane, so the ray starts on the near plane.
            Vector3 vNear = Unproject(new Vector4(fX, fY, 0f, 1f), inverse);
            Vector3 vFar = Unproject(new Vector4(fX, fY, 1f, 1f), inverse);

            Vector3 vDirection = vFar - vNear;
            vDirection.Normalize();
            return new Ray(vNear, vDirection);
        }

        private static Vector3 Unproject(Vector4 _vClip, Matrix _inverse)
        {
            Vector4 v = Vector4.Transform(_vClip, _inverse);
            // Dividing by W undoes the perspective division.
            return new Vector3(v.X, v.Y, v.Z) / v.W;
        }
    }
}
