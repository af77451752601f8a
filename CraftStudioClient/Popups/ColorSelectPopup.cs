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
        private Label[] maLabels = new Label[3];
        private ColorSlider[] maSliders = new ColorSlider[3];
        private EditBox[] maEditBoxes = new EditBox[3];
        private int[] maModeValues = new int[3];
        private Image mColorPreview;
        private ColorSelectPopup.ColorSelectMode mMode;
        public Color Color
        {
            get
            {
                return this.mColor;
            }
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
            int num = 40;
            Group child = new Group(base.Screen);
            child.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, num * 3);
            base.AddChild(child);
            for (int i = 0; i < 3; i++)
            {
                Label label = new Label(base.Screen, "", Anchor.TopLeft);
                label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, i * num, 20, num);
                this.maLabels[i] = label;
                int index = i;
                ColorSlider colorSlider = new ColorSlider(base.Screen);
                colorSlider.AnchoredRect = AnchoredRect.CreateTopAnchored(20, i * num, 50, num);
                colorSlider.ChangeHandler = delegate
                {
                    this.maEditBoxes[index].Text = colorSlider.Value.ToString();
                    this.maModeValues[index] = colorSlider.Value;
                    this.ComputeColor();
                };
                this.maSliders[i] = colorSlider;
                EditBox editBox = new EditBox(base.Screen, "0", new Func<char, bool>(EditBox.IntegerValidator));
                editBox.AnchoredRect = AnchoredRect.CreateTopRightAnchored(0, i * num, 50, num);
                editBox.FocusHandler = new Action<EditBox>(EditBox.SelectAll);
                editBox.BlurHandler = delegate(EditBox e)
                {
                    e.ClearSelection();
                    int.TryParse(e.Text, out this.maModeValues[index]);
                    this.maModeValues[index] = Math.Max(0, Math.Min(255, this.maModeValues[index]));
                    this.maSliders[index].Value = this.maModeValues[index];
                    e.Text = this.maModeValues[index].ToString();
                };
                editBox.TextInsertedHandler = delegate(EditBox e, int x, string y)
                {
                    string text = e.Text.Insert(x, y);
                    int.TryParse(text, out this.maModeValues[index]);
                    this.maModeValues[index] = Math.Max(0, Math.Min(255, this.maModeValues[index]));
                    this.ComputeColor();
                };
                editBox.TextRemovedHandler = delegate(EditBox e, int x, int y)
                {
                    string text = e.Text.Remove(x, y);
                    int.TryParse(text, out this.maModeValues[index]);
                    this.maModeValues[index] = Math.Max(0, Math.Min(255, this.maModeValues[index]));
                    this.ComputeColor();
                };
                this.maEditBoxes[i] = editBox;
                child.AddChild(label);
                child.AddChild(colorSlider);
                child.AddChild(editBox);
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
            radioButtonSet.ClickHandler = delegate(RadioButtonSet set, int index)
            {
                this.mMode = (ColorSelectPopup.ColorSelectMode)set.Buttons[index].Tag;
                this.SetupKnobs();
                this.UpdateRamps();
            };
            boxGroup.AddChild(radioButtonSet);
            this.mColorPreview = new Image(base.Screen, base.Screen.Game.WhitePixelTex, false);
            this.mColorPreview.AnchoredRect = AnchoredRect.Full;
            this.mColorPreview.Padding = new Box(5);
            this.mColorPreview.Stretch = true;
            this.mColorPreview.Color = this.mColor;
            boxGroup.AddChild(this.mColorPreview, true);
            Button button = new Button(base.Screen, CraftStudio.i18n.Common.OK, null, Anchor.TopLeft, "", null);
            button.ClickHandler = delegate(Button btn)
            {
                this.Close();
            };
            boxGroup.AddChild(button);
        }
        private void SetupKnobs()
        {
            if (this.mMode == ColorSelectPopup.ColorSelectMode.HSL)
            {
                this.maLabels[0].Text = "H";
                this.maLabels[1].Text = "S";
                this.maLabels[2].Text = "L";
                float num = (float)this.mColor.R / 255f;
                float num2 = (float)this.mColor.G / 255f;
                float num3 = (float)this.mColor.B / 255f;
                float num4 = Math.Max(Math.Max(num, num2), num3);
                float num5 = Math.Min(Math.Min(num, num2), num3);
                float num6 = 0f;
                float num7 = 0f;
                float num8 = (num5 + num4) / 2f;
                if (num5 != num4)
                {
                    float num9 = num4 - num5;
                    num7 = ((num8 <= 0.5) ? (num9 / (num4 + num5)) : (num9 / (2f - num4 - num5)));
                    if (num4 == num)
                    {
                        num6 = (num2 - num3) / num9 + (float)((num2 < num3) ? 6 : 0);
                    }
                    else
                    {
                        if (num4 == num2)
                        {
                            num6 = (num3 - num) / num9 + 2f;
                        }
                        else
                        {
                            num6 = (num - num2) / num9 + 4f;
                        }
                    }
                    num6 /= 6f;
                }
                this.maModeValues[0] = (int)(num6 * 255f);
                this.maModeValues[1] = (int)(num7 * 255f);
                this.maModeValues[2] = (int)(num8 * 255f);
            }
            else
            {
                this.maLabels[0].Text = "R";
                this.maLabels[1].Text = "G";
                this.maLabels[2].Text = "B";
                this.maModeValues[0] = (int)this.mColor.R;
                this.maModeValues[1] = (int)this.mColor.G;
                this.maModeValues[2] = (int)this.mColor.B;
            }
            this.maEditBoxes[0].Text = this.maModeValues[0].ToString();
            this.maEditBoxes[1].Text = this.maModeValues[1].ToString();
            this.maEditBoxes[2].Text = this.maModeValues[2].ToString();
            this.maSliders[0].Value = this.maModeValues[0];
            this.maSliders[1].Value = this.maModeValues[1];
            this.maSliders[2].Value = this.maModeValues[2];
        }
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
        private Color HSLToRGB(int _hue, int _saturation, int _lightness)
        {
            if (_saturation == 0)
            {
                return new Color(_lightness, _lightness, _lightness);
            }
            float num = (float)_hue / 255f;
            float num2 = (float)_saturation / 255f;
            float num3 = (float)_lightness / 255f;
            float num4 = (float)((num3 <= 0.5f) ? (num3 * (1f + num2)) : (num3 + num2 - num3 * num2));
            float p = 2f * num3 - num4;
            return new Color((int)(byte)Math.Round((double)(this.HueToRGB(p, num4, num + 0.33333334f) * 255f), MidpointRounding.AwayFromZero), (int)(byte)Math.Round((double)(this.HueToRGB(p, num4, num) * 255f), MidpointRounding.AwayFromZero), (int)(byte)Math.Round((double)(this.HueToRGB(p, num4, num - 0.33333334f) * 255f), MidpointRounding.AwayFromZero));
        }
        private void UpdateRamps()
        {
            int num = 255 + base.Manager.Game.UIStyle.SliderHandleSize;
            Color[] array = new Color[num];
            if (this.mMode == ColorSelectPopup.ColorSelectMode.HSL)
            {
                int[] array2 = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    Texture2D frame = this.maSliders[i].Frame;
                    array2[0] = this.maModeValues[0];
                    array2[1] = this.maModeValues[1];
                    array2[2] = this.maModeValues[2];
                    for (int j = 0; j < num; j++)
                    {
                        int num2 = j - base.Manager.Game.UIStyle.SliderHandleSize / 2;
                        if (num2 < 0 || num2 > 255)
                        {
                            array[j] = Color.Transparent;
                        }
                        else
                        {
                            switch (i)
                            {
                                case 0:
                                    array2[0] = num2;
                                    array2[1] = 255;
                                    array2[2] = 128;
                                    break;
                                case 1:
                                    array2[1] = num2;
                                    break;
                                case 2:
                                    array2[2] = num2;
                                    break;
                            }
                            array[j] = this.HSLToRGB(array2[0], array2[1], array2[2]);
                        }
                    }
                    frame.SetData<Color>(array);
                }
            }
            else
            {
                for (int k = 0; k < 3; k++)
                {
                    Texture2D frame2 = this.maSliders[k].Frame;
                    Color color = this.mColor;
                    for (int l = 0; l < num; l++)
                    {
                        int num3 = l - base.Manager.Game.UIStyle.SliderHandleSize / 2;
                        if (num3 < 0 || num3 > 255)
                        {
                            array[l] = Color.Transparent;
                        }
                        else
                        {
                            switch (k)
                            {
                                case 0:
                                    color.R = (byte)num3;
                                    break;
                                case 1:
                                    color.G = (byte)num3;
                                    break;
                                case 2:
                                    color.B = (byte)num3;
                                    break;
                            }
                            array[l] = color;
                        }
                    }
                    frame2.SetData<Color>(array);
                }
            }
        }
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
        public void Open(int _x, int _y, Action<Color> _closeHandler)
        {
            this.mCloseHandler = _closeHandler;
            base.Manager.PushPopup(this);
            this.AnchoredRect.Left = new int?(_x);
            this.AnchoredRect.Top = new int?(_y);
            this.AnchoredRect.Width = 395;
            this.AnchoredRect.Height = 220;
            base.Screen.Focus(this);
        }
        public override void Close()
        {
            base.Close();
            this.mCloseHandler(this.mColor);
        }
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
