/*
 * Draws and edits a model node's UV layout, steps animation playback, and converts models to and
 * from Minecraft Java source and a JSON text format. UV edits go through UpdateQuadTransform,
 * which changes the selected node's offsets and transforms and also sends each change through
 * ProjectPane.Client. Import reads a Java file with regular expressions, one ModelRenderer
 * assignment at a time. It asks the client to create a node per addBox call and sets the node's
 * size, orientation, pivot and UV offset in the creation callback. Both exports first check edit
 * rights and the premium account, then ask for a file. They build the whole text in memory, write
 * it in one go and report in the chat room.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CraftStudio.Render.Map.Blocks;
using CraftStudio.Render.Model;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudio.i18n;
using CraftStudio.Render.Map;

namespace CraftStudio.Project.Model
{
    partial class ModelTab : RendererAssetTab
    {
        #region Transforms UV
        /// <summary>
        /// Outlines every quad of every node in texel space, scaled by _fScale and shifted by
        /// _vOffset. It ends the current sprite batch and begins a new one with point sampling, and
        /// leaves that batch open for whatever draws next.
        /// </summary>
        public void DrawUVLayout(Vector2 _vOffset, float _fScale)
        {
            ProjectPane.Manager.Game.SpriteBatch.End();
            ProjectPane.Manager.Game.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);

            foreach (ModelNode n in Model.NodeTree.NodesById.Values)
            {
                bool bSelected = (SelectedModelNode != null && n.NodeId == SelectedModelNode.NodeId);
                // The selected node is drawn at half-alpha magenta with 2-pixel lines, all other
                // nodes at faint red with 1-pixel lines.
                Color gColor = (bSelected ? Color.Magenta * 0.5f : Color.Red * 0.2f);
                for (int i = 0; i < n.UVQuadOffsets.Length; i++)
                {
                    // Corners come from the quad index, its offset and the block size, then go
                    // through the quad's rotate/mirror transform so the outline matches how the
                    // texture is actually sampled.
                    Point[] points = ModelBlock.GetUVPoints(i, n.UVQuadOffsets[i], n.Size);
                    Point[] tpoints = BaseBlock.ApplyQuadUVTransform(points, n.UVQuadOffsets[i], n.UVQuadTransforms[i]);

                    // Four edges per quad; (j + 1) % 4 closes the loop, so j = 3 joins corner 3
                    // back to corner 0.
                    for (int j = 0; j < 4; j++)
                    {
                        Vector2 p0 = _vOffset + new Vector2(tpoints[j].X, tpoints[j].Y) * _fScale;
                        Vector2 p1 = _vOffset + new Vector2(tpoints[(j + 1) % 4].X, tpoints[(j + 1) % 4].Y) * _fScale;
                        ProjectPane.Manager.Game.DrawLine(p0, p1, gColor, (bSelected ? 2 : 1));
                    }
                }
            }
        }

        /// <summary>
        /// Changes a quad's transform while keeping the quad's centre texel where it was. The
        /// centre is mapped through the old and the new transform, and the offset moves by the
        /// difference. For example, if the centre lands at (5,3) now and would land at (7,3), the
        /// offset moves by (-2,0). Callers check that SelectedModelNode is not null.
        /// </summary>
        private void UpdateQuadTransform(byte _uiQuad, BlockUVQuadTransform _transform)
        {
            BlockUVUnwrapMode eUnwrapMode = SelectedModelNode.UVUnwrapMode;

            // In DiffuseOnly mode each quad has its own transform and offset, so only the quad
            // passed in changes.
            if (eUnwrapMode == BlockUVUnwrapMode.DiffuseOnly)
            {
                Vector2 vCenter = ModelBlock.GetUVCenter(_uiQuad, SelectedModelNode.UVQuadOffsets[_uiQuad], SelectedModelNode.Size);
                // The centre is floored to whole texels because offsets and transformed points are
                // integer Points.
                Point iCenter = new Point((int)Math.Floor(vCenter.X), (int)Math.Floor(vCenter.Y));

                Point vCurrentOrigin = ModelBlock.ApplyQuadUVTransform(iCenter, SelectedModelNode.UVQuadOffsets[_uiQuad], SelectedModelNode.UVQuadTransforms[_uiQuad]);
                Point vGoalOrigin = ModelBlock.ApplyQuadUVTransform(iCenter, SelectedModelNode.UVQuadOffsets[_uiQuad], _transform);

                Point vNewOffset = new Point(SelectedModelNode.UVQuadOffsets[_uiQuad].X + (vCurrentOrigin.X - vGoalOrigin.X), SelectedModelNode.UVQuadOffsets[_uiQuad].Y + (vCurrentOrigin.Y - vGoalOrigin.Y));

                // Local state is set before the two client calls, so the editor already shows the
                // new layout.
                SelectedModelNode.UVQuadTransforms[_uiQuad] = _transform;
                SelectedModelNode.UVQuadOffsets[_uiQuad] = vNewOffset;

                ProjectPane.Client.SetModelBlockUVQuadTransform(Model.Id, SelectedModelNode.NodeId, _uiQuad, _transform);
                ProjectPane.Client.SetModelBlockUVQuadOffset(Model.Id, SelectedModelNode.NodeId, _uiQuad, vNewOffset);
            }
            else
            {
                // In every other unwrap mode, quad 0 anchors the whole node. Only its offset is
                // corrected, _uiQuad is not used, and the same transform is written to all quads.
                Vector2 vCenter = ModelBlock.GetUVCenter(0, SelectedModelNode.UVQuadOffsets[0], SelectedModelNode.Size);
                Point iCenter = new Point((int)Math.Floor(vCenter.X), (int)Math.Floor(vCenter.Y));

                Point vCurrentOrigin = ModelBlock.ApplyQuadUVTransform(iCenter, SelectedModelNode.UVQuadOffsets[0], SelectedModelNode.UVQuadTransforms[0]);
                Point vGoalOrigin = ModelBlock.ApplyQuadUVTransform(iCenter, SelectedModelNode.UVQuadOffsets[0], _transform);

                SelectedModelNode.UVQuadOffsets[0] = new Point(SelectedModelNode.UVQuadOffsets[0].X + (vCurrentOrigin.X - vGoalOrigin.X), SelectedModelNode.UVQuadOffsets[0].Y + (vCurrentOrigin.Y - vGoalOrigin.Y));
                for (byte i = 0; i < SelectedModelNode.UVQuadTransforms.Length; i++)
                {
                    SelectedModelNode.UVQuadTransforms[i] = _transform;
                    ProjectPane.Client.SetModelBlockUVQuadTransform(Model.Id, SelectedModelNode.NodeId, i, _transform);
                }

                // RecomputeUVLayout runs after quad 0's offset and all transforms are set, so that
                // it lays the quads out from the new values.
                RecomputeUVLayout(SelectedModelNode.NodeId);
            }
        }

        /// <summary>
        /// Syncs the rotate radio set and mirror icons to the selected quad's transform. Button
        /// indices are 0 for none, 1 for RotateLeft, 2 for RotateRight and 3 for RotateOneEighty.
        /// RotateLeft is tested first, so it wins if several rotation flags are set.
        /// </summary>
        public void SelectedUVQuadChanged()
        {
            if (SelectedModelNode != null)
            {
                BlockUVQuadTransform eTransform = SelectedModelNode.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];

                if (eTransform.HasFlag(BlockUVQuadTransform.RotateLeft))
                {
                    mRotateButtonSet.SelectedButtonIndex = 1;
                }
                else if (eTransform.HasFlag(BlockUVQuadTransform.RotateRight))
                {
                    mRotateButtonSet.SelectedButtonIndex = 2;
                }
                else if (eTransform.HasFlag(BlockUVQuadTransform.RotateOneEighty))
                {
                    mRotateButtonSet.SelectedButtonIndex = 3;
                }
                else
                {
                    mRotateButtonSet.SelectedButtonIndex = 0;
                }

                // A set mirror flag is shown by a brighter icon (0.8 of the text colour against
                // 0.4).
                mMirrorHorizontalButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * (eTransform.HasFlag(BlockUVQuadTransform.MirroredX) ? 0.8f : 0.4f);
                mMirrorVerticalButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * (eTransform.HasFlag(BlockUVQuadTransform.MirroredY) ? 0.8f : 0.4f);
            }
        }

        /// <summary>
        /// Removes all three rotation flags and then adds the one matching the chosen button, so
        /// index 0 leaves the quad unrotated. Mirror flags stay as they were.
        /// </summary>
        private void OnRotateUVQuad(RadioButtonSet _buttonSet, int _iSelectedButtonIndex)
        {
            if (CanEditAsset && SelectedModelNode != null)
            {
                BlockUVQuadTransform eTransform = SelectedModelNode.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];
                eTransform &= ~BlockUVQuadTransform.RotateLeft;
                eTransform &= ~BlockUVQuadTransform.RotateRight;
                eTransform &= ~BlockUVQuadTransform.RotateOneEighty;

                switch (_iSelectedButtonIndex)
                {
                    case 1:
                        eTransform |= BlockUVQuadTransform.RotateLeft;
                        break;
                    case 2:
                        eTransform |= BlockUVQuadTransform.RotateRight;
                        break;
                    case 3:
                        eTransform |= BlockUVQuadTransform.RotateOneEighty;
                        break;
                }

                UpdateQuadTransform((byte)mBlockUVLayoutViewport.SelectedQuad, eTransform);
            }
        }

        private void OnMirrorUVQuadHorizontally(NuclearWinter.UI.Button _button)
        {
            if (CanEditAsset && SelectedModelNode != null)
            {
                BlockUVQuadTransform eTransform = SelectedModelNode.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];

                // XOR toggles the flag, so each click flips horizontal mirroring on or off.
                eTransform ^= BlockUVQuadTransform.MirroredX;

                UpdateQuadTransform((byte)mBlockUVLayoutViewport.SelectedQuad, eTransform);
            }
        }

        private void OnMirrorUVQuadVertically(NuclearWinter.UI.Button _button)
        {
            if (CanEditAsset && SelectedModelNode != null)
            {
                BlockUVQuadTransform eTransform = SelectedModelNode.UVQuadTransforms[mBlockUVLayoutViewport.SelectedQuad];

                eTransform ^= BlockUVQuadTransform.MirroredY;

                UpdateQuadTransform((byte)mBlockUVLayoutViewport.SelectedQuad, eTransform);
            }
        }

        #endregion

        #region Animation
        /// <summary>
        /// Moves playback time forward by the elapsed seconds. When the playback reports it has
        /// stopped, the tab's playing state and the play/pause icon are reset. The frame slider and
        /// label then follow the current frame.
        /// </summary>
        public void AdvanceAnimationPlayback(float _fElapsedTime)
        {
            mAnimationPlayback.SetTime(mAnimationPlayback.Time + _fElapsedTime, false);
            if (!mAnimationPlayback.IsAnimationPlaying)
            {
                IsAnimationPlaying = false;
                mPlayOrPauseButton.Icon = ProjectPane.Manager.PlayButtonTex;
            }
            UpdateAnimatedNodeTree();

            mAnimFrameSlider.Value = ActiveAnimationFrameIndex;
            mAnimFrameLabel.Text = mAnimFrameSlider.Value.ToString();
        }

        /// <summary>
        /// Rebuilds the animated node tree from the base model tree at the current playback time.
        /// It does nothing without an active animation or a model.
        /// </summary>
        private void UpdateAnimatedNodeTree()
        {
            if (ActiveAnimation == null || Model == null) return;

            mAnimationPlayback.SetupNodeTree(mAnimatedNodeTree, Model.NodeTree);

            // The transform fields are only refreshed while paused in Animate mode with a node
            // selected.
            if (SelectedModelNode != null && !IsAnimationPlaying && EditMode == ModelTabEditMode.Animate)
            {
                SetupTransformFieldValues();
            }
        }

        /// <summary>
        /// Refreshes one node of the animated tree. With no active animation it is a plain copy of
        /// the base node.
        /// </summary>
        private void UpdateAnimatedNode(ushort _uiNodeId)
        {
            ModelNode aNode = mAnimatedNodeTree.NodesById[_uiNodeId];
            ModelNode bNode = Model.NodeTree.NodesById[_uiNodeId];

            if (ActiveAnimation == null)
            {
                aNode.CopyFromNode(bNode);
                return;
            }

            mAnimationPlayback.SetupNode(aNode, bNode);
        }
        #endregion

        #region Minecraft Translator

        /// <summary>
        /// Accepts Java float literals by dropping a trailing F or f, so "0.866F" parses as 0.866.
        /// The invariant culture keeps '.' as the decimal point whatever the user's locale is. An
        /// empty string does not parse, and the result is false.
        /// </summary>
        private bool TryParseMinecraftFloat(string _strText, out float _fResult)
        {
            return float.TryParse((_strText.ToUpperInvariant().EndsWith("F") ? _strText.Substring(0, _strText.Length - 1) : _strText),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _fResult);
        }

        #region Import

        /// <summary>
        /// Import needs a live connection, a loaded model and a premium account. Without premium,
        /// the premium popup opens instead.
        /// </summary>
        private void PrepareImportMinecraftModel()
        {
            if (!ProjectPane.Client.IsConnected || Model == null) return;

            if (!ProjectPane.Manager.Game.Authentication.IsPremium)
            {
                ProjectPane.Manager.PremiumPopup.Setup(Common.ImportPremiumAccountRequired);
                ProjectPane.Manager.PremiumPopup.Open();
                return;
            }

            PrepareImportMinecraftModelWindows();
        }

        private void PrepareImportMinecraftModelWindows()
        {
            OpenFileDialog openFileDialog = (OpenFileDialog)sMinecraftOpenDialog;
            DialogResult dialogResult = openFileDialog.ShowDialog();
            if (dialogResult != DialogResult.OK)
            {
                return;
            }
            // The dialog is a shared static, so storing the chosen folder makes the next open
            // start there.
            openFileDialog.InitialDirectory = Path.GetDirectoryName(openFileDialog.FileName);
            
            ImportMinecraftModel(openFileDialog.FileName);
        }

        private void ImportMinecraftModel(string strFilename)
        {
            // The whole source file is read as one string, and every pattern below searches all of
            // it.
            string strContents = File.OpenText(strFilename).ReadToEnd();

            //eg: this.field_1404_b.setTextureSize(128, 64);
            Regex regTexSize = new Regex(@"\.setTextureSize\s*\(\s*([^,]+)\s*,\s*([^)]+)");
            // Only the first setTextureSize call is used. Both arguments must parse as plain
            // integers that fit in a ushort, otherwise the texture size is left unchanged.
            Match mTexSize = regTexSize.Match(strContents);
            if (mTexSize.Success)
            {
                ushort iWidth, iHeight;
                if (ushort.TryParse(mTexSize.Groups[1].Value, out iWidth) && ushort.TryParse(mTexSize.Groups[2].Value, out iHeight))
                {
                    ProjectPane.Client.SetTextureSize(AssetEntry.Id, iWidth, iHeight);
                }
            }


            // Argument-list patterns: the first captures two values, the second three and the
            // third six. The last value excludes ')', ',' and whitespace, and a closing
            // parenthesis is required.
            string s_vect3 = "";
            s_vect3 += @"([^,]+)\s*,\s*"; //X
            s_vect3 += @"([^),\s]+)\s*\)"; //Y //stop before comma or space char

            string s_vect6 = "";
            for (int i = 0; i < 2; i++)
                s_vect6 += @"([^,]+)\s*,\s*"; //X, Y
            s_vect6 += @"([^),\s]+)\s*\)"; //Z //stop before comma or space char

            string s_vect8 = "";
            for (int i = 0; i < 5; i++)
                s_vect8 += @"([^,]+)\s*,\s*"; //X, Y, Z, u, v
            s_vect8 += @"([^),\s]+)\s*\)"; //w //stop before comma or space char

            // Techne output sets rotations through a setRotation helper, so this flag picks which
            // rotation syntax is parsed below.
            bool bTechne = false;
            if (strContents.Contains("// Java generated by Techne"))
            {
                bTechne = true;
                mChatRoom.AppendToChat("/import minecraft: Techne model detected", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
            }

            //eg: this.Leg1 = new ModelRenderer(this, 0, 16);
            Regex regNewRenderer = new Regex(@"\s+(?:this\.)?([A-Za-z0-9_]+)\s*=\s*new\s+ModelRenderer\s*\(\s*this\s*,\s*" + s_vect3);
            // Each ModelRenderer assignment gives a group name and its texture u,v. An unparsable
            // u or v becomes 0, because int.TryParse sets its out value to 0 on failure.
            foreach (Match mNewRenderer in regNewRenderer.Matches(strContents))
            {
                string strGroupName = mNewRenderer.Groups[1].Value;
                int iU, iV;
                int.TryParse(mNewRenderer.Groups[2].Value, out iU);
                int.TryParse(mNewRenderer.Groups[3].Value, out iV);


                //eg: this.rightarm.setRotationPoint(-5.0F, -2.0F, 10.0F);
                Regex regSetRotationPoint = new Regex(@"\s+(?:this\.)?" + strGroupName.Replace(".", @"\.") + @"\.setRotationPoint\s*\(\s*" + s_vect6);
                // Only the first setRotationPoint for the group is read. If it is missing or
                // unparsable, the rotation point stays at the origin.
                Match mSetRotationPoint = regSetRotationPoint.Match(strContents);
                Vector3 vPoint = Vector3.Zero;
                if (mSetRotationPoint.Success)
                {
                    float fX, fY, fZ;
                    if (TryParseMinecraftFloat(mSetRotationPoint.Groups[1].Value, out fX) &&
                        TryParseMinecraftFloat(mSetRotationPoint.Groups[2].Value, out fY) &&
                        TryParseMinecraftFloat(mSetRotationPoint.Groups[3].Value, out fZ))
                    {
                        vPoint = new Vector3(fX, fY, fZ);
                    }
                }


                //eg: this.rightarm.rotateAngleXYZ = 0.866f;
                //eg: setRotation(this.rightarm, 0.0F, 0.0F, 0.0F);
                float fPitch = 0.0f, fYaw = 0.0f, fRoll = 0.0f;
                // Later rotateAngle assignments overwrite earlier ones. Y and Z are negated
                // because the position conversion below flips those two axes, and that flip
                // reverses rotations about them.
                if (!bTechne)
                {
                    Regex regRotateAngles = new Regex(@"\s+(?:this\.)?" + strGroupName.Replace(".", @"\.") + @"\.rotateAngle([XYZ])\s*=\s*([^;]+)\s*;");
                    foreach (Match mRotateAngle in regRotateAngles.Matches(strContents))
                    {
                        float fValue;
                        if (TryParseMinecraftFloat(mRotateAngle.Groups[2].Value, out fValue))
                        {
                            switch (mRotateAngle.Groups[1].Value)
                            {
                                case "X":
                                    fPitch = fValue;
                                    break;
                                case "Y":
                                    fYaw = -fValue;
                                    break;
                                case "Z":
                                    fRoll = -fValue;
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // Techne's setRotation values are taken as written. A failed parse sets that
                    // angle to 0.
                    Regex regSetRotation = new Regex(@"\s+setRotation\s*\(\s*" + strGroupName.Replace(".", @"\.") + @"\s*,\s*" + s_vect6);
                    Match mSetRotation = regSetRotation.Match(strContents);
                    if (mSetRotation.Success)
                    {
                        TryParseMinecraftFloat(mSetRotation.Groups[1].Value, out fPitch);
                        TryParseMinecraftFloat(mSetRotation.Groups[2].Value, out fYaw);
                        TryParseMinecraftFloat(mSetRotation.Groups[3].Value, out fRoll);
                    }
                }
                // The orientation is fixed here, before the box loop, so reusing fYaw, fPitch and
                // fRoll as parse temporaries below does not change it.
                Quaternion qOrientation = Quaternion.CreateFromYawPitchRoll(fYaw, fPitch, fRoll);


                //eg: this.rightarm.addBox("right arm", -3.0F, -2.0F, -2.0F, 4, 12, 4);
                Regex regAddBox = new Regex(@"\s+(?:this\.)?" + strGroupName.Replace(".", @"\.") + @"\.addBox\s*\(\s*(?:""(.*)"",\s*)?" + s_vect8);
                var matches = regAddBox.Matches(strContents);

                foreach (Match mAddBox in matches)
                {
                    // A single unlabelled box keeps the group name. Otherwise the name becomes
                    // group + "." + label, and an unlabelled box among several gets an empty
                    // label.
                    bool bMultipleBoxes = (matches.Count > 1 || mAddBox.Groups[1].Value != "");
                    string strName = strGroupName + (bMultipleBoxes ? "." + mAddBox.Groups[1].Value : "");

                    Vector3 vOffset = Vector3.Zero;
                    if (TryParseMinecraftFloat(mAddBox.Groups[2].Value, out fYaw) &&
                        TryParseMinecraftFloat(mAddBox.Groups[3].Value, out fPitch) &&
                        TryParseMinecraftFloat(mAddBox.Groups[4].Value, out fRoll))
                    {
                        vOffset = new Vector3(fYaw, fPitch, fRoll);
                    }


                    // A size that fails to parse leaves the block at zero size.
                    IntVector3 vSize = IntVector3.Zero;
                    int iW, iH, iD;
                    if (int.TryParse(mAddBox.Groups[5].Value, out iW) &&
                        int.TryParse(mAddBox.Groups[6].Value, out iH) &&
                        int.TryParse(mAddBox.Groups[7].Value, out iD))
                    {
                        vSize = new IntVector3(iW, iH, iD);
                    }

                    // Minecraft uses 16 units per block and a downward Y with its origin 24 units
                    // up, so Y is flipped and offset, and Z is flipped. For example, the point
                    // (-5,-2,10) becomes (-0.3125, 1.625, -0.625).
                    Vector3 vPosition = new Vector3(
                        +vPoint.X / 16.0f,
                        (-vPoint.Y + 24.0f) / 16.0f,
                        -vPoint.Z / 16.0f
                    );

                    // Pivot offset is the box centre relative to the rotation point, with the same
                    // axis flips. Corner (-3,-2,-2) with size (4,12,4) has centre (-1,4,0), which
                    // becomes (-0.0625, -0.25, 0).
                    Vector3 vPivotOffset = new Vector3(
                        +(vOffset.X + vSize.X / 2.0f) / 16.0f,
                        -(vOffset.Y + vSize.Y / 2.0f) / 16.0f,
                        -(vOffset.Z + vSize.Z / 2.0f) / 16.0f
                    );

                    // Moves the texture origin by the box depth on both axes. For example, u=0,
                    // v=16 with depth 4 gives (4,20).
                    Point vUVOffset = new Point(iU + vSize.Z, iV + vSize.Z);


                    // The remaining properties can only be set once the new node's id comes back,
                    // so they are sent from the callback. Each closure captures values declared
                    // inside its own loop iteration.
                    ProjectPane.Client.CreateNode(AssetEntry.Id, ushort.MaxValue, strName, vPosition, delegate(ushort _uiModelId, ushort _uiNodeId)
                    {
                        ProjectPane.Client.SetNodeOrientation(AssetEntry.Id, _uiNodeId, qOrientation);
                        ProjectPane.Client.SetModelBlockSize(AssetEntry.Id, _uiNodeId, vSize);
                        ProjectPane.Client.SetModelNodePivotOffset(AssetEntry.Id, _uiNodeId, vPivotOffset);
                        ProjectPane.Client.SetModelBlockUVQuadOffset(AssetEntry.Id, _uiNodeId, 0, vUVOffset);
                    });
                }
            }

            // Reported even when no renderer matched.
            mChatRoom.AppendToChat(string.Format("/import minecraft: Done importing {0}", strFilename), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }
        #endregion

        #region Export

        /// <summary>
        /// Export needs a model, edit rights for the current member and a premium account. The
        /// suggested class name is "Model" plus the asset name, with sNameRegex matches replaced by
        /// underscores.
        /// </summary>
        private void PrepareExportMinecraftModel()
        {
            if (Model == null) return;

            if (!ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanEditAssets)
            {
                mChatRoom.AppendToChat("/export minecraft: You cannot export models as a spectator", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
                return;
            }

            if (!ProjectPane.Manager.Game.Authentication.IsPremium)
            {
                ProjectPane.Manager.PremiumPopup.Setup(Common.ExportPremiumAccountRequired);
                ProjectPane.Manager.PremiumPopup.Open();
                return;
            }

            string strClassName = "Model" + sNameRegex.Replace(AssetEntry.Name, "_");

            PrepareExportMinecraftModelWindows(strClassName);
        }

        private void PrepareExportMinecraftModelWindows(string strClassName)
        {
            SaveFileDialog saveFileDialog = (SaveFileDialog)sMinecraftSaveDialog;
            saveFileDialog.FileName = strClassName;
            DialogResult dialogResult = saveFileDialog.ShowDialog();
            if (dialogResult != DialogResult.OK)
            {
                return;
            }
            saveFileDialog.InitialDirectory = Path.GetDirectoryName(saveFileDialog.FileName);

            ExportMinecraftModel(saveFileDialog.FileName);
        }

        private void ExportMinecraftModel(string strFilename)
        {
            // The class name is taken back from the chosen file name, so the Java class always
            // matches its file.
            string strClassName = Path.GetFileNameWithoutExtension(strFilename);
            // Field declarations, constructor body and render body are built as three separate
            // strings and joined at the end.
            string strClassHeader = "package net.minecraft.src;\n\npublic class " + strClassName + " extends ModelBase\n{\n";
            string strConstructor = "    public " + strClassName + "()\n    {\n        this( 0.0f );\n    }\n\n    public " + strClassName + "( float par1 )\n    {\n";
            string strRender = "   public void render(Entity par1Entity, float par2, float par3, float par4, float par5, float par6, float par7)\n   {\n";
            HashSet<string> lUniqueBlockNames = new HashSet<string>();
            int iUnwrapIssuesCount = 0;

            Model.NodeTree.Walk(delegate(ModelNode _node)
            {
                string strBlockDec = "       this.";
                // The field name is "fire" plus the node name with NodeNameRegex matches removed.
                // A repeat gets "_" and four random hex digits.
                string strBlockDef = NodeNameRegex.Replace(("fire" + _node.Name), "");

                if (lUniqueBlockNames.Contains(strBlockDef))
                {
                    strBlockDef = strBlockDef + "_" + RandomUtils.NextHex(4);
                }
                lUniqueBlockNames.Add(strBlockDef);

                // Only the first character is lowercased; the rest of the name is kept.
                strBlockDef = strBlockDef.Substring(0, 1).ToLower() + strBlockDef.Substring(1);//lowercase first character

                strClassHeader += strBlockDec + strBlockDef + ";\n";

                strConstructor += "       " + strBlockDef + " = new ModelRenderer( this, " + _node.UVOffset.X + ", " + _node.UVOffset.Y + " );" + "\n";
                // Pivot offset is written as stored, in invariant culture, followed by the integer
                // size and par1. Mirrored nodes use AddMirrorBox.
                strConstructor += "       " + strBlockDef + ".Add" + (!_node.IsMirrored ? "" : "Mirror") + "Box( (float)" + _node.PivotOffset.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", (float)" + _node.PivotOffset.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", (float)" + _node.PivotOffset.Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + _node.Size.X + ", " + _node.Size.Y + ", " + _node.Size.Z + ", par1 );\n";
                // The Euler angles are multiplied by π/180, so 90 becomes about 1.5707964. Y and Z
                // are negated, matching the sign change used on import.
                strConstructor += "       setRotation( " + strBlockDef + ", " + ((float)Math.PI * CraftStudioCommon.Xna.MathExtensions.ToEulerAngles(_node.Orientation).X / 180.0f).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + (-(float)Math.PI * CraftStudioCommon.Xna.MathExtensions.ToEulerAngles(_node.Orientation).Y / 180.0f).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + (-(float)Math.PI * CraftStudioCommon.Xna.MathExtensions.ToEulerAngles(_node.Orientation).Z / 180.0f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " );\n\n";

                // Only six-quad nodes whose quad 1 has RotateLeft are counted as texture problems.
                if (_node.UVQuadOffsets.Length == 6)
                {
                    if (_node.UVQuadTransforms[1].HasFlag(BlockUVQuadTransform.RotateLeft))
                        iUnwrapIssuesCount++;
                }

                strRender += "       " + strBlockDef + ".Render( par7 );\n";
            });
            if (iUnwrapIssuesCount > 0)
            {
                mChatRoom.AppendToChat(String.Format("/export minecraft: {0} blocks will have texture issues. They must be in Full unwrap mode with no transform. Texture will look garbled in some places.", iUnwrapIssuesCount), 
                    NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
            }

            strClassHeader += "\n";

            strConstructor += "    }\n\n";

            strRender += "    }\n\n";

            string strFile = strClassHeader + strConstructor + strRender + "}\n";
            // FileMode.Create replaces any existing file at that path.
            using (FileStream fileStream = File.Open(strFilename, FileMode.Create))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.Write(strFile);
                }
            }

            mChatRoom.AppendToChat(String.Format("/export minecraft: Done, saved to {0}", strFilename), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }

        #endregion

        #region CSJSON

        /// <summary>
        /// Same checks as the Minecraft export. The suggested file name is the asset name with
        /// sNameRegex matches replaced by underscores.
        /// </summary>
        private void PrepareExportCSJSONModel()
        {
            if (Model == null) return;

            if (!ProjectPane.Project.MembersById[ProjectPane.Client.MemberId].CanEditAssets)
            {
                mChatRoom.AppendToChat("/export json model: You cannot export models as a spectator", NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
                return;
            }

            if (!ProjectPane.Manager.Game.Authentication.IsPremium)
            {
                ProjectPane.Manager.PremiumPopup.Setup(Common.ExportPremiumAccountRequired);
                ProjectPane.Manager.PremiumPopup.Open();
                return;
            }

            string strFilename = sNameRegex.Replace(AssetEntry.Name, "_");

            PrepareExportCSJSONModelWindows(strFilename);
        }

        private void PrepareExportCSJSONModelWindows(string strFilename)
        {
            SaveFileDialog saveFileDialog = (SaveFileDialog)sCSJSONSaveModelDialog;
            saveFileDialog.FileName = strFilename;
            DialogResult dialogResult = saveFileDialog.ShowDialog();
            if (dialogResult != DialogResult.OK)
            {
                return;
            }
            saveFileDialog.InitialDirectory = Path.GetDirectoryName(saveFileDialog.FileName);

            ExportCSJSONModel(saveFileDialog.FileName);
        }
        
        private void ExportCSJSONModel(string strFilename)
        {

            // Only double quotes in the title are escaped. Each root node is written by
            // ExportCSJSONModelCube at depth 0 into the same builder.
            StringBuilder strFileContent = new StringBuilder("{\n  \"title\": \"" + AssetEntry.Name.Replace("\"", "\\\"") + "\",\n  \"tree\": [\n");
            int i = 0;
            foreach (ModelNode rootNode in Model.NodeTree.RootNodes)
            {
                strFileContent.Append("    {\n");
                ExportCSJSONModelCube(rootNode, strFileContent, 0);
                // The counter places commas between root entries only. With three roots, the first
                // two closing braces get a comma and the last does not.
                i++;
                if (i < Model.NodeTree.RootNodes.Count)
                {
                    strFileContent.Append("    },\n");
                }
                else
                {
                    strFileContent.Append("    }\n");
                }
            }
            strFileContent.Append("  ]\n}");

            using (FileStream fileStream = File.Open(strFilename, FileMode.Create))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.Write(strFileContent);
                }
            }


            mChatRoom.AppendToChat(String.Format("/export json model: Done, saved to {0}", strFilename), NotebookTab.Screen.Style.DefaultTextColor * 0.5f);
        }

        #endregion

        #endregion
    }
}
