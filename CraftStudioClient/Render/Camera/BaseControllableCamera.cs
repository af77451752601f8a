/*
 * Abstract camera that keeps the Renderer given to its constructor and leaves to subclasses the
 * per-frame Update and input polling, the mouse handlers, the moving flag, jumping to a position
 * and resetting.
 */
using Microsoft.Xna.Framework;

namespace CraftStudio.Render.Camera
{
    internal abstract class BaseControllableCamera : Camera
    {
        public Renderer Renderer { get; private set; }

        public BaseControllableCamera(Renderer _renderer)
        {
            Renderer = _renderer;
        }

        /// <summary>
        /// Its body is empty, so a subclass that draws no highlight does not need to override it.
        /// </summary>
        public virtual void DrawHighlight()
        {
        }

        public abstract void Update(float _fElapsedTime);
        public abstract bool IsMoving { get; }

        public abstract void HandleInput();
        public abstract void OnMouseMove();
        public abstract void OnMouseDown(int _iButton);
        public abstract void OnMouseUp(int _iButton);
        public abstract void OnMouseWheel(int _iDelta);

        public abstract void GoToPosition(Vector3 _position);
        public abstract void Reset();
    }
}
