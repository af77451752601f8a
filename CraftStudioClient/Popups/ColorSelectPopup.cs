/*
 * Lets the user pick a colour through three labelled rows, each pairing a slider with an integer
 * edit box, working either in RGB or in HSL with every component scaled to 0..255. The three rows
 * share maModeValues: slider drags and box edits write into it, then ComputeColor turns it into
 * mColor, refreshes the preview swatch and repaints the slider ramps. Going the other way,
 * SetupKnobs turns mColor into component values for whichever mode is active. Open must run before
 * the popup is closed with OK, since Close hands mColor to the handler stored there, while Dismiss
 * closes without calling it.
 */
using CraftStudioCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
namespace CraftStudio.Popups
{
    internal class ColorSelectPopup : Popup<CraftStudio.UIManager>
    {
        /// <summary>
        /// Per-row controls and values, indexed 0..2 for R,G,B or H,S,L depending on mMode; the
        /// edit handlers keep each value clamped to 0..255.
        /// </summary>
        private Label[] maLabels = new Label[3];
        private ColorSlider[] maSliders = new ColorSlider[3];
        private EditBox[] maEditBoxes = new EditBox[3];
        private int[] maModeValues = new int[3];
        private Image mColorPreview;
        /// <summary>
        /// Starts as HSL, the enum's first member; labels stay empty until SetupKnobs runs from the
        /// Color setter or a mode click.
        /// </summary>
        private ColorSelectPopup.ColorSelectMode mMode;
        public Color Color
        {
            get
            {
                return this.mColor;
            }
            // SetupKnobs fills the rows from the new colour, but in HSL mode ComputeColor then
            // rebuilds mColor from truncated HSL integers, which can drift slightly, so the exact
            // value is stored again afterwards.
            set
            {
                this.mColor = value;
                this.SetupKnobs();
                this.ComputeColor();
                this.mColor = value;
                this.mColorPreview.Color = value;
            }
        }
        private Color mColor = Color.Black;
        private Action<Color> mCloseHandler;
        public ColorSelectPopup(CraftStudio.UIManager _manager) : base(_manager)
        {
            int iRowHeight = 40;
            Group knobsGroup = new Group(base.Screen);
            knobsGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, iRowHeight * 3);
            base.AddChild(knobsGroup);
            for (int i = 0; i < 3; i++)
            {
                Label label = new Label(base.Screen, "", Anchor.TopLeft);
                label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, i * iRowHeight, 20, iRowHeight);
                this.maLabels[i] = label;
                // Copy of the loop counter so each row's closures refer to their own row rather
                // than the final value of i.
                int index = i;
                ColorSlider colorSlider = new ColorSlider(base.Screen);
                colorSlider.AnchoredRect = AnchoredRect.CreateTopAnchored(20, i * iRowHeight, 50, iRowHeight);
                // Keeps the box text and the shared value in step with the slider, then recomputes
                // the colour and ramps.
                colorSlider.ChangeHandler = delegate
                {
                    this.maEditBoxes[index].Text = colorSlider.Value.ToString();
                    this.maModeValues[index] = colorSlider.Value;
                    this.ComputeColor();
                };
                this.maSliders[i] = colorSlider;
                EditBox editBox = new EditBox(base.Screen, "0", EditBox.IntegerValidator);
                editBox.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, i * iRowHeight, 50, iRowHeight);
                editBox.FocusHandler = EditBox.SelectAll;
                // On leaving the box, unparsable text becomes 0 through TryParse, out-of-range
                // numbers are clamped (300 becomes 255, -4 becomes 0), and both slider and text
                // are rewritten with the clamped value.
                editBox.BlurHandler = delegate(EditBox e)
                {
                    e.ClearSelection();
                    int.TryParse(e.Text, out this.maModeValues[index]);
                    this.maModeValues[index] = Math.Max(0, Math.Min(255, this.maModeValues[index]));
                    this.maSliders[index].Value = this.maModeValues[index];
                    e.Text = this.maModeValues[index].ToString();
                };
                // Builds the text as it will read once the insertion lands and recomputes the
                // colour from it live, without rewriting the box; clamping here only affects the
                // stored value.
                editBox.TextInsertedHandler = delegate(EditBox e, int iPosition, string strInsertedText)
                {
                    string text = e.Text.Insert(iPosition, strInsertedText);
                    int.TryParse(text, out this.maModeValues[index]);
                    this.maModeValues[index] = Math.Max(0, Math.Min(255, this.maModeValues[index]));
                    this.ComputeColor();
                };
                // Same as insertion but on the text minus the removed span; removing every digit
                // parses as 0.
                editBox.TextRemovedHandler = delegate(EditBox e, int iPosition, int iLength)
                {
                    string text = e.Text.Remove(iPosition, iLength);
                    int.TryParse(text, out this.maModeValues[index]);
                    this.maModeValues[index] = Math.Max(0, Math.Min(255, this.maModeValues[index]));
                    this.ComputeColor();
                };
                this.maEditBoxes[i] = editBox;
                knobsGroup.AddChild(label);
                knobsGroup.AddChild(colorSlider);
                knobsGroup.AddChild(editBox);
            }
            BoxGroup boxGroup = new BoxGroup(base.Screen, Orientation.Horizontal, 0, Anchor.TopLeft);
            boxGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, 40);
            base.AddChild(boxGroup);
            List<Button> buttons = new List<Button>
            {
                new Button(base.Screen, "HSL", null, Anchor.TopLeft, "", ColorSelectPopup.ColorSelectMode.HSL),
                new Button(base.Screen, "RGB", null, Anchor.TopLeft, "", ColorSelectPopup.ColorSelectMode.RGB)
            };
            RadioButtonSet radioButtonSet = new RadioButtonSet(base.Screen, buttons, true);
            // Switching mode converts the current colour into the new mode's components first,
            // then repaints the ramps for the new meaning of each slider.
            radioButtonSet.ClickHandler = delegate(RadioButtonSet set, int index)
            {
                this.mMode = (ColorSelectPopup.ColorSelectMode)set.Buttons[index].Tag;
                this.SetupKnobs();
                this.UpdateRamps();
            };
            boxGroup.AddChild(radioButtonSet);
            // The preview is a stretched white pixel tinted by its Color, so updating Color is
            // enough to show the current choice.
            this.mColorPreview = new Image(base.Screen, base.Screen.Game.WhitePixelTex, false);
            this.mColorPreview.AnchoredRect = AnchoredRect.Full;
            this.mColorPreview.Padding = new Box(5);
            this.mColorPreview.Stretch = true;
            this.mColorPreview.Color = this.mColor;
            boxGroup.AddChild(this.mColorPreview, true);
            Button button = new Button(base.Screen, CraftStudio.i18n.Common.OK, null, Anchor.TopLeft, "", null);
            // OK goes through Close, which reports the colour, unlike Dismiss.
            button.ClickHandler = delegate(Button btn)
            {
                this.Close();
            };
            boxGroup.AddChild(button);
        }
        /// <summary>
        /// Fills labels, values, boxes and sliders from mColor for the current mode; HSL uses the
        /// usual max/min conversion. Worked example: pure red (255,0,0) gives max 1, min 0,
        /// lightness 0.5, saturation 1 and hue 0, stored as H 0, S 255, L 127 after truncation.
        /// </summary>
        private void SetupKnobs()
        {
            if (this.mMode == ColorSelectPopup.ColorSelectMode.HSL)
            {
                this.maLabels[0].Text = "H";
                this.maLabels[1].Text = "S";
                this.maLabels[2].Text = "L";
                float fRed = this.mColor.R / 255f;
                float fGreen = this.mColor.G / 255f;
                float fBlue = this.mColor.B / 255f;
                float fMax = Math.Max(Math.Max(fRed, fGreen), fBlue);
                float fMin = Math.Min(Math.Min(fRed, fGreen), fBlue);
                float fHue = 0f;
                float fSaturation = 0f;
                float fLightness = (fMin + fMax) / 2f;
                // Greys have equal max and min, so hue and saturation stay 0 and the divisions by
                // fDelta are never reached.
                if (fMin != fMax)
                {
                    float fDelta = fMax - fMin;
                    fSaturation = ((fLightness <= 0.5) ? (fDelta / (fMax + fMin)) : (fDelta / (2f - fMax - fMin)));
                    if (fMax == fRed)
                    {
                        // Hue is found in sixths of the circle; adding 6 when green is below blue
                        // keeps the red sector non-negative. Pure green (0,255,0) takes the green
                        // branch: 0 + 2 = 2, divided by 6 gives 0.333, stored as 85.
                        fHue = (fGreen - fBlue) / fDelta + ((fGreen < fBlue) ? 6 : 0);
                    }
                    else
                    {
                        if (fMax == fGreen)
                        {
                            fHue = (fBlue - fRed) / fDelta + 2f;
                        }
                        else
                        {
                            fHue = (fRed - fGreen) / fDelta + 4f;
                        }
                    }
                    fHue /= 6f;
                }
                this.maModeValues[0] = (int)(fHue * 255f);
                this.maModeValues[1] = (int)(fSaturation * 255f);
                this.maModeValues[2] = (int)(fLightness * 255f);
            }
            else
            {
                this.maLabels[0].Text = "R";
                this.maLabels[1].Text = "G";
                this.maLabels[2].Text = "B";
                this.maModeValues[0] = this.mColor.R;
                this.maModeValues[1] = this.mColor.G;
                this.maModeValues[2] = this.mColor.B;
            }
            this.maEditBoxes[0].Text = this.maModeValues[0].ToString();
            this.maEditBoxes[1].Text = this.maModeValues[1].ToString();
            this.maEditBoxes[2].Text = this.maModeValues[2].ToString();
            this.maSliders[0].Value = this.maModeValues[0];
            this.maSliders[1].Value = this.maModeValues[1];
            this.maSliders[2].Value = this.maModeValues[2];
        }
        /// <summary>
        /// Returns one RGB channel for hue position t after wrapping t into 0..1: rising over the
        /// first sixth, flat at q until one half, falling until two thirds, and p beyond that.
        /// </summary>
        private float HueToRGB(float p, float q, float t)
        {
            if (t < 0f)
            {
                t += 1f;
            }
            if (t > 1f)
            {
                t -= 1f;
            }
            if (t < 0.16666667f)
            {
                return p + (q - p) * 6f * t;
            }
            if (t < 0.5f)
            {
                return q;
            }
            if (t < 0.6666667f)
            {
                return p + (q - p) * 6f * (0.6666667f - t);
            }
            return p;
        }
        /// <summary>
        /// Converts 0..255 HSL back to a Color; p and q are the channel floor and ceiling for this
        /// lightness and saturation, and red, green and blue sample HueToRGB at hue plus a third,
        /// hue, and hue minus a third.
        /// </summary>
        private Color HSLToRGB(int _hue, int _saturation, int _lightness)
        {
            // With no saturation every channel equals the lightness, so the hue is ignored.
            if (_saturation == 0)
            {
                return new Color(_lightness, _lightness, _lightness);
            }
            float fHue = _hue / 255f;
            float fSaturation = _saturation / 255f;
            float fLightness = _lightness / 255f;
            float q = (fLightness <= 0.5f) ? (fLightness * (1f + fSaturation)) : (fLightness + fSaturation - fLightness * fSaturation);
            float p = 2f * fLightness - q;
            return new Color((byte)Math.Round(this.HueToRGB(p, q, fHue + 0.33333334f) * 255f, MidpointRounding.AwayFromZero), (byte)Math.Round(this.HueToRGB(p, q, fHue) * 255f, MidpointRounding.AwayFromZero), (byte)Math.Round(this.HueToRGB(p, q, fHue - 0.33333334f) * 255f, MidpointRounding.AwayFromZero));
        }
        /// <summary>
        /// Repaints each slider's Frame texture as a gradient showing the colour that every slider
        /// position would produce.
        /// </summary>
        private void UpdateRamps()
        {
            // The ramp is widened by a handle size so that pixel j maps to value j minus half the
            // handle; positions outside 0..255 stay transparent padding at both ends.
            int iRampLength = 255 + base.Manager.Game.UIStyle.SliderHandleSize;
            Color[] aRampColors = new Color[iRampLength];
            if (this.mMode == ColorSelectPopup.ColorSelectMode.HSL)
            {
                int[] aHSLValues = new int[3];
                // The values are reloaded from maModeValues for each slider so one ramp's
                // substitutions don't leak into the next.
                for (int i = 0; i < 3; i++)
                {
                    Texture2D frame = this.maSliders[i].Frame;
                    aHSLValues[0] = this.maModeValues[0];
                    aHSLValues[1] = this.maModeValues[1];
                    aHSLValues[2] = this.maModeValues[2];
                    for (int j = 0; j < iRampLength; j++)
                    {
                        int iValue = j - base.Manager.Game.UIStyle.SliderHandleSize / 2;
                        if (iValue < 0 || iValue > 255)
                        {
                            aRampColors[j] = Color.Transparent;
                        }
                        else
                        {
                            switch (i)
                            {
                                case 0:
                                    // The hue ramp is always drawn at full saturation and mid
                                    // lightness so it shows pure hues whatever S and L are.
                                    aHSLValues[0] = iValue;
                                    aHSLValues[1] = 255;
                                    aHSLValues[2] = 128;
                                    break;
                                case 1:
                                    // Saturation and lightness ramps vary only their own component
                                    // and keep the user's other two values.
                                    aHSLValues[1] = iValue;
                                    break;
                                case 2:
                                    aHSLValues[2] = iValue;
                                    break;
                            }
                            aRampColors[j] = this.HSLToRGB(aHSLValues[0], aHSLValues[1], aHSLValues[2]);
                        }
                    }
                    frame.SetData<Color>(aRampColors);
                }
            }
            else
            {
                for (int k = 0; k < 3; k++)
                {
                    Texture2D frame = this.maSliders[k].Frame;
                    // RGB ramps start from the current colour and sweep one channel, so each ramp
                    // previews that channel's effect on the present mix.
                    Color color = this.mColor;
                    for (int l = 0; l < iRampLength; l++)
                    {
                        int iValue = l - base.Manager.Game.UIStyle.SliderHandleSize / 2;
                        if (iValue < 0 || iValue > 255)
                        {
                            aRampColors[l] = Color.Transparent;
                        }
                        else
                        {
                            switch (k)
                            {
                                case 0:
                                    color.R = (byte)iValue;
                                    break;
                                case 1:
                                    color.G = (byte)iValue;
                                    break;
                                case 2:
                                    color.B = (byte)iValue;
                                    break;
                            }
                            aRampColors[l] = color;
                        }
                    }
                    frame.SetData<Color>(aRampColors);
                }
            }
        }
        /// <summary>
        /// In RGB mode only R, G and B are overwritten, so mColor keeps its alpha; the byte casts
        /// rely on the values being clamped to 0..255.
        /// </summary>
        private void ComputeColor()
        {
            if (this.mMode == ColorSelectPopup.ColorSelectMode.HSL)
            {
                this.mColor = this.HSLToRGB(this.maModeValues[0], this.maModeValues[1], this.maModeValues[2]);
            }
            else
            {
                this.mColor.R = (byte)this.maModeValues[0];
                this.mColor.G = (byte)this.maModeValues[1];
                this.mColor.B = (byte)this.maModeValues[2];
            }
            this.mColorPreview.Color = this.mColor;
            this.UpdateRamps();
        }
        /// <summary>
        /// Stores the handler before pushing so a later Close can report to it, then places the
        /// popup at the given point with a fixed size and gives it focus.
        /// </summary>
        public void Open(int _x, int _y, Action<Color> _closeHandler)
        {
            this.mCloseHandler = _closeHandler;
            base.Manager.PushPopup(this);
            this.AnchoredRect.Left = _x;
            this.AnchoredRect.Top = _y;
            this.AnchoredRect.Width = 395;
            this.AnchoredRect.Height = 220;
            base.Screen.Focus(this);
        }
        /// <summary>
        /// Reports the chosen colour after closing; Open must have been called first or
        /// mCloseHandler is unset.
        /// </summary>
        public override void Close()
        {
            base.Close();
            this.mCloseHandler(this.mColor);
        }
        /// <summary>
        /// Closes without invoking the close handler, so the caller is not given a colour.
        /// </summary>
        protected override void Dismiss()
        {
            base.Close();
        }
        private enum ColorSelectMode
        {
            HSL,
            RGB
        }
    }
}
