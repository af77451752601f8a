/*
 * A slider over 0 to 255 whose frame is a one-pixel-high texture, 255 plus the slider handle size
 * wide.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Popups
{
    class ColorSlider : Slider
    {
        public ColorSlider(Screen _screen)
            : base (_screen, 0, 255, 0, 1)
        {
            Frame = new Texture2D(Screen.Game.GraphicsDevice, 255+Screen.Style.SliderHandleSize, 1);
        }
    }
}
