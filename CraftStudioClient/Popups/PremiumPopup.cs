/*
 * Shows a fixed-size popup with a title, a message set through Setup, a how-to text, a purchase
 * button and a close button, beside a 3D panel that plays a scripted model animation. The panel is
 * built on the first Open only: CreateViewPanel loads a model and five animations from the
 * client's content folder and hosts them in an AssetViewport whose update handler picks the clip
 * each frame. That handler and HasHitEvent share mfTimeline, the seconds since the last Open, to
 * fire timed clip switches. Each Open pushes the popup and resets playback, timeline and camera,
 * so every showing replays the sequence from the start.
 */
using System;
using System.Diagnostics;
using System.IO;
using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using CraftStudioCommon.ProjectData;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudio.Render.Model;

namespace CraftStudio.Popups
{
    /// <summary>
    /// The popup shown when a premium account is required
    /// </summary>
    class PremiumPopup : Popup<UIManager>
    {
        private Label mTitleLabel;
        private Label mTextLabel;
        private Renderer mRenderer;
        private ThirdPersonCamera mCamera;
        private ModelAnimationPlayback mPlayback;
        /// <summary>
        /// Working copy of the model's node tree, which the current clip poses each frame; the
        /// model's own tree stays untouched and is passed alongside it.
        /// </summary>
        private NodeTree<ModelNode> mPirateAnimatedNodeTree;
        private float mfTimeline;
        private ModelAnimation mIdleAnim;
        private ModelAnimation mLookAroundAnim;
        private ModelAnimation mTauntAnim;
        private ModelAnimation mDanceTransitionAnim;
        private ModelAnimation mDanceAnim;
        /// <summary>
        /// Set once the dance transition starts and cleared by Open; while set, the camera spins.
        /// </summary>
        private bool mbAutoRotateCamera;
        
        Button mGetPremiumAccountButton;

        public PremiumPopup(UIManager _manager)
            : base(_manager)
        {
            AnchoredRect.Width = 850;
            AnchoredRect.Height = 400;

            // Title
            mTitleLabel = new Label(Screen, i18n.Common.PremiumAccountRequiredTitle);
            mTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            mTitleLabel.Font = Screen.Style.LargeFont;
            this.AddChild(mTitleLabel);

            // Texts
            var boxGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Center);
            // The 250 left offset leaves room for the render panel that Open anchors on the left.
            boxGroup.AnchoredRect = AnchoredRect.CreateFull(250, Screen.Style.DefaultButtonHeight+10, 0, Screen.Style.DefaultButtonHeight+10);
            this.AddChild(boxGroup);
            // Placeholder only; Setup replaces the text.
            mTextLabel = new Label(Screen, "[Popup text]");
            mTextLabel.WrapText = true;
            mTextLabel.Padding = new Box(10);
            boxGroup.AddChild(mTextLabel);
            var howToLabel = new Label(Screen, i18n.Common.HowToPremiumAccount);
            howToLabel.WrapText = true;
            howToLabel.Padding = new Box(10);
            boxGroup.AddChild(howToLabel);

            // Buttons
            var buttonsGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
            buttonsGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(250, 0, 0, Screen.Style.DefaultButtonHeight);
            this.AddChild(buttonsGroup);

            mGetPremiumAccountButton = new Button(Screen, i18n.Common.GetPremiumAccount, null, Anchor.Start, i18n.Common.ShutUpAndTakeMyMoney, null);
            mGetPremiumAccountButton.ClickHandler = (Button e) =>
            {
                //Go to the premium account purchasing page
                CraftStudioClient.OpenURL("http://store.example/purchase");
            };
            buttonsGroup.AddChild(mGetPremiumAccountButton);
            var closePopupButton = new Button(Screen, i18n.Common.Close, null, Anchor.Start);
            closePopupButton.ClickHandler = (Button e) =>
            {
                // Dismiss only removes the popup; mRenderer and the animations stay set, so a
                // later Open reuses them.
                Dismiss();
            };
            buttonsGroup.AddChild(closePopupButton);
        }
        

        /// <summary>
        /// Reads the model and animations from fixed paths under the client folder; a missing file
        /// makes File.OpenRead throw out of the first Open. Setting mRenderer here is what lets
        /// Open skip this work on later calls.
        /// </summary>
        private Panel CreateViewPanel()
        {
            CraftStudioCommon.ProjectData.Model pirateModel;

            var viewPanel = new Panel(Screen, Manager.ViewPanelTex, Screen.Style.PanelCornerSize);

            using (FileStream dir = File.OpenRead(Path.Combine(Manager.Game.ClientPath, "Content/Models/Pirate.csmodel")))
            using (BinaryReader rd = new BinaryReader(dir))
            {
                pirateModel = CraftStudioCommon.ProjectData.Model.Deserialize(0, rd);
            }

            // The stream is needed only while Texture2D.FromStream decodes the texture bytes, so
            // it is disposed right after.
            MemoryStream ms = new MemoryStream(pirateModel.Texture.RawData);
            Texture2D tex = Texture2D.FromStream(Manager.Game.GraphicsDevice, ms);
            ms.Dispose();

            mRenderer = new Renderer(Manager.Game, Manager.Game.Content);

            // Cloned so posing never changes pirateModel.NodeTree, which the update handler keeps
            // passing to SetupNodeTree as the untouched source.
            mPirateAnimatedNodeTree = pirateModel.NodeTree.Clone();
            var modelRenderer = new ModelRenderer(mRenderer, mPirateAnimatedNodeTree, tex);
            mRenderer.Renderable = modelRenderer;
            mCamera = new ThirdPersonCamera(mRenderer, Vector3.Zero, 10);
            mRenderer.Cameras.Add(mCamera);

            using (FileStream dir = File.OpenRead(Path.Combine(Manager.Game.ClientPath, "Content/Models/PirateIdle.csmodelanim")))
            using (BinaryReader rd = new BinaryReader(dir))
            {
                mIdleAnim = ModelAnimation.Deserialize(0, rd);
            }

            using (FileStream dir = File.OpenRead(Path.Combine(Manager.Game.ClientPath, "Content/Models/PirateLookAround.csmodelanim")))
            using (BinaryReader rd = new BinaryReader(dir))
            {
                mLookAroundAnim = ModelAnimation.Deserialize(0, rd);
            }

            using (FileStream dir = File.OpenRead(Path.Combine(Manager.Game.ClientPath, "Content/Models/PirateTaunt.csmodelanim")))
            using (BinaryReader rd = new BinaryReader(dir))
            {
                mTauntAnim = ModelAnimation.Deserialize(0, rd);
            }

            using (FileStream dir = File.OpenRead(Path.Combine(Manager.Game.ClientPath, "Content/Models/PirateDanceTransition.csmodelanim")))
            using (BinaryReader rd = new BinaryReader(dir))
            {
                mDanceTransitionAnim = ModelAnimation.Deserialize(0, rd);
            }

            using (FileStream dir = File.OpenRead(Path.Combine(Manager.Game.ClientPath, "Content/Models/PirateDance.csmodelanim")))
            using (BinaryReader rd = new BinaryReader(dir))
            {
                mDanceAnim = ModelAnimation.Deserialize(0, rd);
            }

            var viewport = new Project.AssetViewport(Screen, mRenderer, mCamera);
            viewPanel.AddChild(viewport);

            var random = new Random();
            // Runs from AssetViewport.Update after the camera and renderer update, and relies on
            // Open having set mPlayback.
            viewport.UpdateHandler = (float _fElapsedTime) =>
            {
                mPlayback.SetTime(mPlayback.Time + _fElapsedTime);

                // At 0.5 s the taunt replaces whatever is playing.
                if (HasHitEvent(0.5f, _fElapsedTime))
                {
                    mPlayback = new ModelAnimationPlayback(mTauntAnim);
                }

                // About 2.17 s in, the taunt gives way to a non-looping idle, so the branch below
                // takes over once that idle ends.
                if (HasHitEvent(2.1666667f, _fElapsedTime))
                {
                    mPlayback = new ModelAnimationPlayback(mIdleAnim);
                    mPlayback.Loop = false;
                }

                if (!mPlayback.IsAnimationPlaying)
                {

                    // After 20 s, the next clip to end leads to the dance transition, and the end
                    // of that transition starts the dance.
                    if (mfTimeline > 20)
                    {
                        //Dance transition finished, start dancing
                        if (mPlayback.Animation == mDanceTransitionAnim)
                        {
                            mPlayback = new ModelAnimationPlayback(mDanceAnim);
                        }
                        else
                        {
                            //Enough look around animations, go to dancing animation
                            mPlayback = new ModelAnimationPlayback(mDanceTransitionAnim);
                            mPlayback.Loop = false;
                            mbAutoRotateCamera = true;
                        }
                    }
                    else
                    {
                        // Next(100) yields 0 to 99, so values 0 to 79 pick idle, 80 in 100, and
                        // the rest pick the look-around.
                        var i = random.Next(100);

                        //Look around animation or go back to idle
                        mPlayback = new ModelAnimationPlayback(i < 80 ? mIdleAnim : mLookAroundAnim);
                        mPlayback.Loop = false;
                    }
                }

                // Advanced only after the event checks, so HasHitEvent sees the time at the start
                // of this frame and each event fires in exactly one frame.
                mfTimeline += _fElapsedTime;

                mPlayback.SetupNodeTree(mPirateAnimatedNodeTree, pirateModel.NodeTree);

                // 45 degrees per second: a 1/60 s frame turns the camera by 0.75 degrees.
                if (mbAutoRotateCamera)
                {
                    //Rotate the camera until we quit the popup
                    mCamera.AngleY += MathHelper.ToRadians(45) * _fElapsedTime;
                }
            };

            return viewPanel;
        }

        /// <summary>
        /// True when the event time lies after mfTimeline and no later than mfTimeline plus
        /// elapsed. Example: timeline 0.45 and elapsed 0.1 give 0.45 &lt; 0.5 and 0.55 &gt;= 0.5,
        /// so true; next frame the timeline is 0.55, not below 0.5, so false.
        /// </summary>
        private bool HasHitEvent(float _fEventTime, float _fElapsedTime )
        {
            return mfTimeline < _fEventTime && mfTimeline + _fElapsedTime >= _fEventTime;
        }

        public void Setup(string _strText)
        {
            mTextLabel.Text = _strText;
        }

        /// <summary>
        /// mRenderer stays null until CreateViewPanel runs, so the panel and its content load only
        /// once. The reset below must come after it because it uses mIdleAnim and mCamera.
        /// </summary>
        public void Open()
        {
            if (mRenderer == null)
            {
                // Render panel
                var renderPanel = CreateViewPanel();
                renderPanel.Padding = new Box(10);
                renderPanel.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 50, 0, 250);
                this.AddChild(renderPanel);
            }

            Manager.PushPopup(this);
            Screen.Focus(mGetPremiumAccountButton);

            //Reset the viewport states
            mPlayback = new ModelAnimationPlayback(mIdleAnim);
            mfTimeline = 0;
            mbAutoRotateCamera = false;
            // After Reset the camera gets a fixed starting view: distance 6, offset 1.7 units
            // along Y, AngleY -30 degrees and AngleX -15 degrees.
            mCamera.Reset();
            mCamera.Distance = 6;
            mCamera.Offset = Vector3.UnitY * 1.7f;
            mCamera.AngleY = MathHelper.ToRadians(-30);
            mCamera.AngleX = MathHelper.ToRadians(-15);
        }
    }

}
