/*
 * Edits and displays a scene node's camera component in the scene editor. BuildUI builds an
 * inspector panel for projection mode, field of view, orthographic scale and render viewport
 * position and size. When the scene tab allows editing, each control's handler sends a change
 * request through the project client instead of changing the component itself. ApplyMessage later
 * applies the incoming component message to the shared Camera data and refreshes whichever
 * controls exist, so the panel follows the component. DrawHighlight draws the camera's frustum as
 * a wireframe at the node's global position and orientation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Lidgren.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CraftStudio.Project.Scene.Components
{
    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    class CameraInstance : ComponentInstance
    {
        /// <summary>
        /// Shared component data that ApplyMessage updates and that every handler, refresh and
        /// drawing step reads; this class changes it only through ApplyMessage.
        /// </summary>
        protected CraftStudioCommon.ProjectData.Components.Camera mComponent;
        protected RadioButtonSet mProjectionModeButtonSet;
        protected BoxGroup mFOVBoxGroup;
        protected Slider mFOVSlider;
        protected EditBox mFOVEditBox;
        protected BoxGroup mOrthographicScaleBoxGroup;
        protected EditBox mOrthographicScaleEditBox;
        protected Group mRenderViewportPositionGroup;
        /// <summary>
        /// Two edit boxes, X at index 0 and Y at index 1, filled by CreateTransformGroup; the parse
        /// helpers read them and the update methods write them.
        /// </summary>
        protected EditBox[] maRenderViewportPositionEditBoxes;
        protected Group mRenderViewportSizeGroup;
        protected EditBox[] maRenderViewportSizeEditBoxes;

        /// <summary>
        /// The viewport groups are built here rather than in BuildUI, so their edit boxes exist
        /// before any panel is built. That is why ApplyMessage and the update methods use them
        /// without a null check. They sit at top offsets 90 and 160, each 70 high, below the
        /// projection and FOV rows.
        /// </summary>
        public CameraInstance(SceneNodeInstance _nodeInstance,
                              CraftStudioCommon.ProjectData.Components.Camera _component)
            : base(_nodeInstance)
        {
            mComponent = _component;
            mRenderViewportPositionGroup = CreateTransformGroup( null, CraftStudio.i18n.Common.RenderViewportPosition, 2, EditBox.FloatValidator, OnChangeRenderViewportPosition, out maRenderViewportPositionEditBoxes);
            mRenderViewportPositionGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 90, 0, 70);
            mRenderViewportSizeGroup = CreateTransformGroup(null, CraftStudio.i18n.Common.RenderViewportSize, 2, EditBox.FloatValidator, OnChangeRenderViewportSize, out maRenderViewportSizeEditBoxes);
            mRenderViewportSizeGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 160, 0, 70);
        }

        public override void BuildUI(NuclearWinter.UI.Group _group)
        {
            CraftStudioClient game = NodeInstance.SceneTab.ProjectPane.Manager.Game;

            // 230 is the bottom of the last row, since the size group starts at 160 and is 70
            // high. The rows are mode buttons 0–50, the FOV or orthographic row 50–90, viewport
            // position 90–160 and size 160–230.
            _group.Height = 230;

            // Projection mode.
            List<Button> buttons = new List<Button>();

            // Button order must match the enum. The set's initial index is the cast ProjectionMode
            // and the click handler casts the index back, so the button at index i must stand for
            // the mode whose value is i.
            buttons.Add(new Button(_group.Screen,
                                   "",
                                   game.Content.Load<Texture2D>("Sprites/Menu/Icons/Perspective"),
                                   NuclearWinter.UI.Anchor.Start,
                                   CraftStudio.i18n.Common.ProjectionModePerspective,
                                   Camera.CameraProjectionMode.Perspective)
            );
            buttons.Add(new Button(_group.Screen,
                                   "",
                                   game.Content.Load<Texture2D>("Sprites/Menu/Icons/Orthographic"),
                                   NuclearWinter.UI.Anchor.Start,
                                   CraftStudio.i18n.Common.ProjectionModeOrthographic,
                                   Camera.CameraProjectionMode.Orthographic)
            );
            mProjectionModeButtonSet = new RadioButtonSet(_group.Screen,
                buttons,
                (int) mComponent.ProjectionMode,
                true);
            // The click only sends the request. The component changes, and the FOV and scale rows
            // swap, in ApplyMessage when the ProjectionMode message is applied.
            mProjectionModeButtonSet.ClickHandler = (RadioButtonSet _buttonSet, int _iButtonIndex)
            =>
            {
                if (NodeInstance.SceneTab.CanEditAsset == false)
                {
                    /* Do nothing */
                }
                else
                {
                    NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectCameraProjectionMode(
                        NodeInstance.SceneTab.Scene.Id,
                        NodeInstance.SceneNode.NodeId,
                        mComponent.ComponentId,
                        (Camera.CameraProjectionMode)_iButtonIndex);
                }
            }/* End of anonymous method */;
            mProjectionModeButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 50);
            _group.AddChild(mProjectionModeButtonSet);

            // Field of view.
            mFOVBoxGroup = new BoxGroup(_group.Screen,
                                        Orientation.Horizontal,
                                        0,
                                        NuclearWinter.UI.Anchor.Start);
            // Same slot as the orthographic row (top 50, height 40); UpdateProjectionModeUI keeps
            // only one of the two attached.
            mFOVBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 50, 0, 40);
            Label label = new Label(_group.Screen,
                                    CraftStudio.i18n.Common.FieldOfView,
                                    NuclearWinter.UI.Anchor.Start);
            label.Font = _group.Screen.Style.SmallFont;
            // Integer slider over 1..179 degrees with step 1; the initial value truncates the FOV,
            // so 60.7 starts at 60.
            mFOVSlider = new Slider(_group.Screen,
                                    1,
                                    179,
                                    (int) mComponent.FOV,
                                    1);
            // Every change sends the slider's whole-degree value; a tab that cannot edit sends
            // nothing.
            mFOVSlider.ChangeHandler = () =>
                                       {
                                           if (NodeInstance.SceneTab.CanEditAsset == false)
                                               return;
                                           NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectCameraFOV(
                                               NodeInstance.SceneTab.Scene.Id,
                                               NodeInstance.SceneNode.NodeId,
                                               mComponent.ComponentId,
                                               (float) mFOVSlider.Value);
                                       }/* End of anonymous method */;
            mFOVEditBox = new EditBox(_group.Screen,
                                      mComponent.FOV.ToString(CultureInfo.InvariantCulture.NumberFormat),
                                      EditBox.FloatValidator);
            // One handler serves both validate and blur, so the value is committed either way.
            // Text that fails to parse sends nothing and stays as typed until a FOV message
            // rewrites it.
            mFOVEditBox.ValidateHandler = mFOVEditBox.BlurHandler = (EditBox e)
                                                                    =>
                                                                    {
                                                                        if (NodeInstance.SceneTab.CanEditAsset == false)
                                                                            return;
                                                                        float fValue;
                                                                        if (Single.TryParse(mFOVEditBox.Text,
                                                                                            NumberStyles.Float,
                                                                                            CultureInfo.InvariantCulture,
                                                                                            out fValue))
                                                                        {
                                                                            // Clamped to the slider's range, so typing 250 sends
                                                                            // 179 and 0.5 sends 1.
                                                                            fValue = MathHelper.Clamp(fValue, 1, 179);
                                                                            NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectCameraFOV(
                                                                                NodeInstance.SceneTab.Scene.Id,
                                                                                NodeInstance.SceneNode.NodeId,
                                                                                mComponent.ComponentId,
                                                                                fValue);
                                                                        }
                                                                    }/* End of anonymous method */;
            mFOVEditBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 60);

            mFOVBoxGroup.AddChild(label);
            mFOVBoxGroup.AddChild(mFOVSlider, true);
            mFOVBoxGroup.AddChild(mFOVEditBox);

            // Orthographic scale.
            mOrthographicScaleBoxGroup = new BoxGroup(_group.Screen,
                                                      Orientation.Horizontal,
                                                      0,
                                                      NuclearWinter.UI.Anchor.Start);
            // Shares the FOV row's slot; neither row is added to _group here,
            // UpdateProjectionModeUI attaches one of them.
            mOrthographicScaleBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 50, 0, 40);
            label = new Label(_group.Screen,
                              CraftStudio.i18n.Common.OrthographicScale,
                              NuclearWinter.UI.Anchor.Start);
            label.Font = _group.Screen.Style.SmallFont;
            mOrthographicScaleEditBox = new EditBox(_group.Screen,
                                                    mComponent.OrthographicScale.ToString(CultureInfo.InvariantCulture.NumberFormat),
                                                    EditBox.FloatValidator);
            mOrthographicScaleEditBox.ValidateHandler = mOrthographicScaleEditBox.BlurHandler = (EditBox e)
                                                                          =>
                                                                          {
                                                                              if (NodeInstance.SceneTab.CanEditAsset == false)
                                                                                  return;
                                                                              float fValue;
                                                                              if (Single.TryParse(mOrthographicScaleEditBox.Text,
                                                                                                  NumberStyles.Float,
                                                                                                  CultureInfo.InvariantCulture,
                                                                                                  out fValue))
                                                                              {
                                                                                  // Only a lower bound of 1 applies: typing 0.2 sends
                                                                                  // 1, while large values pass unchanged.
                                                                                  fValue = MathHelper.Max(fValue, 1);
                                                                                  NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectCameraOrthographicScale(
                                                                                      NodeInstance.SceneTab.Scene.Id,
                                                                                      NodeInstance.SceneNode.NodeId,
                                                                                      mComponent.ComponentId,
                                                                                      fValue
                                                                                      );
                                                                              }
                                                                          }/* End of anonymous method */;
            mOrthographicScaleBoxGroup.AddChild(label);
            mOrthographicScaleBoxGroup.AddChild(mOrthographicScaleEditBox, true);

            // This attaches the row matching the current mode. It must run after
            // mProjectionModeButtonSet has been added to _group, because it uses that set's parent
            // as the container.
            UpdateProjectionModeUI();

            // The viewport groups from the constructor are attached to each newly built panel, and
            // their text is refreshed from the component.
            _group.AddChild(mRenderViewportPositionGroup);
            _group.AddChild(mRenderViewportSizeGroup);
            UpdateRenderViewportPositionEditBoxes();
            UpdateRenderViewportSizeEditBoxes();
        }/* End of function BuildUI */

        /// <summary>
        /// Dropping these references makes ApplyMessage skip its mode, FOV and scale refreshes once
        /// the panel is gone.
        /// </summary>
        public override void ClearUI()
        {
            mProjectionModeButtonSet = null;
            mFOVSlider = null;
            mFOVEditBox = null;
            mOrthographicScaleBoxGroup = null;
            mOrthographicScaleEditBox = null;
        }/* End of function ClearUI */

        /// <summary>
        /// Swaps the FOV and orthographic rows inside the button set's parent. The Parent checks
        /// mean a second call in the same mode adds or removes nothing. It relies on BuildUI having
        /// created both rows and parented the button set.
        /// </summary>
        void UpdateProjectionModeUI()
        {
            Group projectionModeBoxGroup = (Group)mProjectionModeButtonSet.Parent;

            // Any other mode value leaves both rows as they are.
            switch (mComponent.ProjectionMode)
            {
                case Camera.CameraProjectionMode.Perspective:
                    if (mOrthographicScaleBoxGroup.Parent != null)
                        projectionModeBoxGroup.RemoveChild(mOrthographicScaleBoxGroup);
                    if (mFOVBoxGroup.Parent == null)
                        projectionModeBoxGroup.AddChild(mFOVBoxGroup);
                    break;
                case Camera.CameraProjectionMode.Orthographic:
                    if (mFOVBoxGroup.Parent != null)
                        projectionModeBoxGroup.RemoveChild(mFOVBoxGroup);
                    if (mOrthographicScaleBoxGroup.Parent == null)
                        projectionModeBoxGroup.AddChild(mOrthographicScaleBoxGroup);
                    break;
            }/* End of switch (mComponent.ProjectionMode) */
        }/* End of function UpdateProjectionModeUI */

        /// <summary>
        /// Each coordinate is shown rounded to six decimals through a double; 0.1f widens to about
        /// 0.100000001490116 and prints as 0.1. Invariant culture writes the dot decimal separator
        /// that the parse helpers read back.
        /// </summary>
        void UpdateRenderViewportPositionEditBoxes()
        {
            maRenderViewportPositionEditBoxes[0].Text = Math.Round(mComponent.RenderViewportPosition.X, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maRenderViewportPositionEditBoxes[1].Text = Math.Round(mComponent.RenderViewportPosition.Y, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }/* End of function UpdateRenderViewportPositionEditBoxes */

        void UpdateRenderViewportSizeEditBoxes()
        {
            maRenderViewportSizeEditBoxes[0].Text = Math.Round(mComponent.RenderViewportSize.X, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            maRenderViewportSizeEditBoxes[1].Text = Math.Round(mComponent.RenderViewportSize.Y, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }/* End of function UpdateRenderViewportSizeEditBoxes */

        /// <summary>
        /// The selection is cleared even when editing is not allowed. Both fields are parsed to
        /// build the full vector. When it equals the stored position nothing is sent, so leaving a
        /// field without a change causes no network message.
        /// </summary>
        void OnChangeRenderViewportPosition(EditBox _editBox)
        {
            _editBox.ClearSelection();
            if (!NodeInstance.SceneTab.CanEditAsset)
                return;
            Vector2 vRenderViewportPosition = GetParsedRenderViewportPositionFromFields();
            if (vRenderViewportPosition == mComponent.RenderViewportPosition)
                return;
            NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectCameraRenderViewportPosition(
                    NodeInstance.SceneTab.Scene.Id,
                    NodeInstance.SceneNode.NodeId, 
                    mComponent.ComponentId,
                    vRenderViewportPosition);
        }/* End of function OnChangeRenderViewportPosition */

        /// <summary>
        /// Single.TryParse sets its result to 0 on failure and the return value is not checked, so
        /// a blank or invalid field counts as 0. For example, "0.5" and "abc" give (0.5, 0).
        /// </summary>
        protected Vector2 GetParsedRenderViewportPositionFromFields()
        {
            float fPositionX, fPositionY;
            Single.TryParse(maRenderViewportPositionEditBoxes[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fPositionX);
            Single.TryParse(maRenderViewportPositionEditBoxes[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fPositionY);
            Vector2 vRenderViewportPosition = new Vector2(fPositionX, fPositionY);
            return vRenderViewportPosition;
        }/* End of function GetParsedRenderViewportPositionFromFields */

        /// <summary>
        /// Same flow as OnChangeRenderViewportPosition, using the size fields and the size request.
        /// </summary>
        void OnChangeRenderViewportSize(EditBox _editBox)
        {
            _editBox.ClearSelection();
            if (!NodeInstance.SceneTab.CanEditAsset)
                return;
            Vector2 vRenderViewportSize = GetParsedRenderViewportSizeFromFields();
            if (vRenderViewportSize == mComponent.RenderViewportSize)
                return;
            NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectCameraRenderViewportSize(
                    NodeInstance.SceneTab.Scene.Id,
                    NodeInstance.SceneNode.NodeId,
                    mComponent.ComponentId,
                    vRenderViewportSize);
        }/* End of function OnChangeRenderViewportSize */

        /// <summary>
        /// Same zero-on-failure parsing as the position helper.
        /// </summary>
        protected Vector2 GetParsedRenderViewportSizeFromFields()
        {
            float fSizeX, fSizeY;
            Single.TryParse(maRenderViewportSizeEditBoxes[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fSizeX);
            Single.TryParse(maRenderViewportSizeEditBoxes[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fSizeY);
            Vector2 vRenderViewportSize = new Vector2(fSizeX, fSizeY);
            return vRenderViewportSize;
        }/* End of function GetParsedRenderViewportSizeFromFields */

        /// <summary>
        /// Update and Draw are empty, so the camera shows in the viewport only through
        /// DrawHighlight.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
        }/* End of function Update */

        public override void Draw()
        {
        }/* End of function Draw */

        /// <summary>
        /// The world matrix uses only the node's global orientation and the translation of its
        /// global matrix, so node scale does not stretch the frustum. The push must be matched by
        /// the PopWorldMatrix at the end.
        /// </summary>
        public override void DrawHighlight()
        {
            // A 3D representation of the node's viewing frustum is drawn.
            /* We ignore scale */ 
            NodeInstance.SceneTab.Renderer.PushAbsoluteWorldMatrix(
                Matrix.CreateFromQuaternion(NodeInstance.SceneNode.GetGlobalOrientation()) 
                    * Matrix.CreateTranslation(NodeInstance.SceneNode.ComputeGlobalMatrix().Translation));
            NodeInstance.SceneTab.Renderer.ApplyEffect();
            Matrix projectionMatrix = Matrix.Identity;
            // Fixed preview values, independent of any real viewport: near 0.1, far 1000 and a
            // square aspect ratio of 1.
            float fNearPlaneDistance = 0.1f;
            float fFarPlaneDistance = 1000;
            float fAspectRatio = 1.0f;

            switch (mComponent.ProjectionMode)
            {
                case Camera.CameraProjectionMode.Perspective:
                    // FOV is stored in degrees, so 60 becomes about 1.047 radians. The 1..179
                    // range the controls send keeps the angle strictly between 0 and 180 degrees,
                    // which CreatePerspectiveFieldOfView requires.
                    projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
                        MathHelper.ToRadians(mComponent.FOV),
                        fAspectRatio,
                        fNearPlaneDistance,
                        fFarPlaneDistance);
                    break;
                case Camera.CameraProjectionMode.Orthographic:
                    // With aspect 1 the box is square: a scale of 10 gives a 10 by 10
                    // cross-section reaching from 0.1 to 1000 units ahead.
                    projectionMatrix = Matrix.CreateOrthographic(
                        mComponent.OrthographicScale * fAspectRatio,
                        mComponent.OrthographicScale,
                        fNearPlaneDistance,
                        fFarPlaneDistance);
                    break;
            }/* End of switch (mComponent.ProjectionMode) */

            // The projection alone, with no view matrix, gives corners in the camera's own space,
            // and the pushed world matrix places them at the node. GetCorners returns the four
            // near-plane corners at 0–3 and the matching far-plane corners at 4–7.
            BoundingFrustum boundingFrustrum = new BoundingFrustum(projectionMatrix);
            Vector3[] avCornerPoints = boundingFrustrum.GetCorners();
            VertexPositionNormalTexture[] aVertices = new VertexPositionNormalTexture[24];
            // Vertices 0–7 trace the near rectangle as four corner pairs: 0-1, 1-2, 2-3 and 3-0.
            aVertices[0] = new VertexPositionNormalTexture(avCornerPoints[0], Vector3.Zero, Vector2.Zero);
            aVertices[1] = new VertexPositionNormalTexture(avCornerPoints[1], Vector3.Zero, Vector2.Zero);
            aVertices[2] = new VertexPositionNormalTexture(avCornerPoints[1], Vector3.Zero, Vector2.Zero);
            aVertices[3] = new VertexPositionNormalTexture(avCornerPoints[2], Vector3.Zero, Vector2.Zero);
            aVertices[4] = new VertexPositionNormalTexture(avCornerPoints[2], Vector3.Zero, Vector2.Zero);
            aVertices[5] = new VertexPositionNormalTexture(avCornerPoints[3], Vector3.Zero, Vector2.Zero);
            aVertices[6] = new VertexPositionNormalTexture(avCornerPoints[3], Vector3.Zero, Vector2.Zero);
            aVertices[7] = new VertexPositionNormalTexture(avCornerPoints[0], Vector3.Zero, Vector2.Zero);
            // Vertices 8–15 trace the far rectangle the same way with corners 4–7.
            aVertices[8] = new VertexPositionNormalTexture(avCornerPoints[4], Vector3.Zero, Vector2.Zero);
            aVertices[9] = new VertexPositionNormalTexture(avCornerPoints[5], Vector3.Zero, Vector2.Zero);
            aVertices[10] = new VertexPositionNormalTexture(avCornerPoints[5], Vector3.Zero, Vector2.Zero);
            aVertices[11] = new VertexPositionNormalTexture(avCornerPoints[6], Vector3.Zero, Vector2.Zero);
            aVertices[12] = new VertexPositionNormalTexture(avCornerPoints[6], Vector3.Zero, Vector2.Zero);
            aVertices[13] = new VertexPositionNormalTexture(avCornerPoints[7], Vector3.Zero, Vector2.Zero);
            aVertices[14] = new VertexPositionNormalTexture(avCornerPoints[7], Vector3.Zero, Vector2.Zero);
            aVertices[15] = new VertexPositionNormalTexture(avCornerPoints[4], Vector3.Zero, Vector2.Zero);
            // Vertices 16–23 join each near corner i to far corner i+4, giving the four side
            // edges.
            aVertices[16] = new VertexPositionNormalTexture(avCornerPoints[0], Vector3.Zero, Vector2.Zero);
            aVertices[17] = new VertexPositionNormalTexture(avCornerPoints[4], Vector3.Zero, Vector2.Zero);
            aVertices[18] = new VertexPositionNormalTexture(avCornerPoints[1], Vector3.Zero, Vector2.Zero);
            aVertices[19] = new VertexPositionNormalTexture(avCornerPoints[5], Vector3.Zero, Vector2.Zero);
            aVertices[20] = new VertexPositionNormalTexture(avCornerPoints[2], Vector3.Zero, Vector2.Zero);
            aVertices[21] = new VertexPositionNormalTexture(avCornerPoints[6], Vector3.Zero, Vector2.Zero);
            aVertices[22] = new VertexPositionNormalTexture(avCornerPoints[3], Vector3.Zero, Vector2.Zero);
            aVertices[23] = new VertexPositionNormalTexture(avCornerPoints[7], Vector3.Zero, Vector2.Zero);
            // A line list takes two vertices per primitive, so the 24 vertices make the 12 edges
            // passed as the count.
            NodeInstance.SceneTab.Renderer.Game.GraphicsDevice.DrawUserPrimitives(
                PrimitiveType.LineList,
                aVertices,
                0,
                12
                );

            NodeInstance.SceneTab.Renderer.PopWorldMatrix();
        }/* End of function DrawHighlight */
        
        public override void ApplyMessage(bool _bIsAck, NetBuffer _msg)
        {
            // PeekByte reads the type without moving the read position, so the message is handed
            // to mComponent.ApplyMessage unread.
            Camera.MessageType msgType = (Camera.MessageType)_msg.PeekByte();
            
            // The component is updated first so the refreshes below read the new values.
            mComponent.ApplyMessage(_msg);

            Camera.MessageType angularDamping = msgType;
            switch (angularDamping)
            {
                case Camera.MessageType.ProjectionMode:
                    // These refreshes run only while a panel is built, because ClearUI nulls the
                    // fields they check.
                    if (mProjectionModeButtonSet != null)
                    {
                        mProjectionModeButtonSet.SelectedButtonIndex = (int) mComponent.ProjectionMode;
                        UpdateProjectionModeUI();
                    }
                    break;
                case Camera.MessageType.FOV:
                    if (mFOVSlider != null)
                    {
                        // The slider holds whole degrees, so 60.7 shows as 60 on the slider and
                        // "60.7" in the edit box.
                        mFOVSlider.Value = (int) mComponent.FOV;
                        mFOVEditBox.Text = mComponent.FOV.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    }
                    break;
                case Camera.MessageType.OrthographicScale:
                    if (mOrthographicScaleEditBox != null)
                        mOrthographicScaleEditBox.Text = mComponent.OrthographicScale.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case Camera.MessageType.RenderViewportPosition:
                    // No null check is needed here: the viewport edit boxes come from the
                    // constructor, not from BuildUI.
                    UpdateRenderViewportPositionEditBoxes();
                    break;
                case Camera.MessageType.RenderViewportSize:
                    UpdateRenderViewportSizeEditBoxes();
                    break;
            }/* End of switch (messageType) */
        }/* End of function ApplyMessage */
    }
}
