/*
 * Shows and edits a scene node's physics component in the editor's inspector, and draws the
 * collider outline in the scene view. Widget handlers send change requests through the project
 * client, most of them only when CanEditAsset is true. The widgets pick up new values when
 * ApplyMessage handles the matching message and calls the per-value Update methods. UpdateBodyType
 * and UpdateColliderType build or tear down the rows that fit the current body and collider type,
 * then copy Component values into them. Widget references are null until BuildUI runs and again
 * after ClearUI, and the update methods check for null, so without UI they only rebuild
 * mBVPrimitive for DrawHighlight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CraftStudio.Project.Popups;
using CraftStudio.Render;
using CraftStudio.Render.Primitives;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project.Scene.Components
{
    /// <summary>
    /// Editor-side counterpart of a Physics component. It keeps the Physics data it was given,
    /// builds its inspector rows on demand, and holds the outline geometry shown when the node is
    /// highlighted.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    internal class PhysicsInstance : ComponentInstance
    {
        /// <summary>
        /// The shared component data. ApplyMessage changes it, and every Update method reads from
        /// it rather than from the widgets.
        /// </summary>
        public Physics Component { get; private set; }

        /// <summary>
        /// Root vertical group for all rows. It is non-null exactly while the UI exists, which is
        /// what HasUI tests.
        /// </summary>
        private BoxGroup mMainBoxGroup;
        private RadioButtonSet mBodyTypeButtonSet;
        /// <summary>
        /// The mass row and the two freeze rows exist only while the body type is Dynamic.
        /// UpdateBodyType creates them when first needed and removes their groups when another type
        /// is set.
        /// </summary>
        private BoxGroup mMassBoxGroup;
        private EditBox mMassEditBox;
        private BoxGroup mFreezePositionBoxGroup;
        /// <summary>
        /// Indexed by axis: 0 is X, 1 is Y, 2 is Z. Each check box's Tag holds the same index, so
        /// the change handler knows which axis to send.
        /// </summary>
        private CheckBox[] maFreezePositionCheckBoxes;
        private BoxGroup mFreezeRotationBoxGroup;
        private CheckBox[] maFreezeRotationCheckBoxes;
        /// <summary>
        /// Null for character controllers, which get no collider choice and always show capsule
        /// settings.
        /// </summary>
        private DropDownBox mColliderTypeDropDownBox;
        /// <summary>
        /// Container for the per-collider settings rows. It is emptied and refilled every time
        /// UpdateColliderType runs with UI.
        /// </summary>
        private BoxGroup mColliderSettingsGroup;
        /// <summary>
        /// Box size fields for X, Y and Z, present only while a box collider's rows are shown.
        /// </summary>
        private EditBox[] maBoxSizeEditBoxes;
        private EditBox mSphereRadiusEditBox;
        private EditBox mCapsuleRadiusEditBox;
        private EditBox mCapsuleHeightEditBox;
        /// <summary>
        /// Name labels for the chosen model and map assets. They are recreated along with their
        /// rows on each collider type refresh.
        /// </summary>
        private Label mModelNameLabel;
        private Label mMapNameLabel;
        private Label mTileSetNameLabel;
        /// <summary>
        /// Line geometry of the current collider, drawn by DrawHighlight. The box, sphere and
        /// capsule updates rebuild it, and model and map colliders set it to null, so they get no
        /// outline.
        /// </summary>
        private ILinePrimitive mBVPrimitive;

        /// <summary>
        /// Calls UpdateBodyType before any UI exists, so HasUI is false. The call only reaches the
        /// value step of UpdateColliderType, which builds mBVPrimitive. This lets the scene draw
        /// the outline without the inspector ever being opened.
        /// </summary>
        public PhysicsInstance( SceneNodeInstance _nodeInstance, Physics _component )
            : base( _nodeInstance )
        {
            var screen = NodeInstance.SceneTab.NotebookTab.Screen;
            Component = _component;

            UpdateBodyType();
        }

        /// <summary>
        /// Creates the root group and the body type radio buttons, then calls UpdateBodyType, which
        /// adds the rows that depend on body and collider type. The group is marked with dynamic
        /// height because rows are added and removed later as the types change.
        /// </summary>
        public override void BuildUI( Group _group )
        {
            _group.HasDynamicHeight = true;

            mMainBoxGroup = new BoxGroup( _group.Screen, Orientation.Vertical );
            _group.AddChild( mMainBoxGroup );

            // Each button's Tag carries its RigidBodyType. The click handler and UpdateBodyType
            // map between button and type through that Tag, not through the button's position.
            mBodyTypeButtonSet = new RadioButtonSet( _group.Screen, new List<Button>
                                                                {
                                                                    new Button( _group.Screen, i18n.Physics.Dynamic, null, Anchor.Start, i18n.Physics.DynamicDetails, Physics.RigidBodyType.Dynamic ),
                                                                    new Button( _group.Screen, i18n.Physics.Static, null, Anchor.Start, i18n.Physics.StaticDetails, Physics.RigidBodyType.Static ),
                                                                    new Button( _group.Screen, i18n.Physics.Kinematic, null, Anchor.Start, i18n.Physics.KinematicDetails, Physics.RigidBodyType.Kinematic ),
                                                                } )
            {
                AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ),
            };
            foreach( var button in mBodyTypeButtonSet.Buttons )
            {
                button.Font = button.Screen.Style.SmallFont;
            }
            mMainBoxGroup.AddChild( mBodyTypeButtonSet );
            // Only sends a request; read-only scenes ignore the click. The radio selection and the
            // dependent rows are refreshed from Component when ApplyMessage handles the resulting
            // SetBodyType message.
            mBodyTypeButtonSet.ClickHandler = ( _buttonSet, _iSelectedButtonIndex ) =>
            {
                if( !NodeInstance.SceneTab.CanEditAsset )

                {
                    return;
                }
                Physics.RigidBodyType bodyType = (Physics.RigidBodyType) mBodyTypeButtonSet.Buttons[ _iSelectedButtonIndex ].Tag;
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsBodyType
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, bodyType );
            };

            UpdateBodyType();
        }

        /// <summary>
        /// True from BuildUI until ClearUI.
        /// </summary>
        private bool HasUI
        {
            get { return mMainBoxGroup != null; }
        }

        /// <summary>
        /// Syncs the body type widgets with Component.BodyType, then always calls
        /// UpdateColliderType, because the collider rows and the outline depend on the body type
        /// too. For Dynamic it creates any missing mass and freeze rows and refreshes their values.
        /// For any other type it removes those rows and nulls the group references and the check
        /// box arrays, so later freeze updates skip them.
        /// </summary>
        private void UpdateBodyType()
        {
            if( HasUI )
            {
                // Finds the button whose Tag equals the current body type and selects its index.
                // For example, Static selects index 1 in the Dynamic, Static, Kinematic list.
                mBodyTypeButtonSet.SelectedButtonIndex = mBodyTypeButtonSet.Buttons.IndexOf( mBodyTypeButtonSet.Buttons.First( x => (Physics.RigidBodyType) x.Tag == Component.BodyType ) );

                switch( Component.BodyType )
                {
                    case Physics.RigidBodyType.Dynamic:
                        
                        // Each row is created once and reused while the body stays Dynamic. The
                        // child indices 1, 2 and 3 passed to AddChild place mass, freeze position
                        // and freeze rotation in that order after the body type buttons.
                        if( mMassBoxGroup == null )
                        {
                            mMassBoxGroup = new BoxGroup( mMainBoxGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
                            mMainBoxGroup.AddChild( mMassBoxGroup, 1 );

                            var massLabel = new Label( mMainBoxGroup.Screen, i18n.Physics.Mass );
                            massLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
                            mMassBoxGroup.AddChild( massLabel );

                            mMassEditBox = new EditBox( NodeInstance.SceneTab.NotebookTab.Screen, "", EditBox.FloatValidator );
                            mMassEditBox.FocusHandler = EditBox.SelectAll;
                            // Both validating and losing focus commit the value through
                            // OnChangeMass.
                            mMassEditBox.ValidateHandler = mMassEditBox.BlurHandler = OnChangeMass;
                            mMassBoxGroup.AddChild( mMassEditBox, true );
                        }

                        UpdateMass();

                        if( mFreezePositionBoxGroup == null )
                        {
                            mFreezePositionBoxGroup = new BoxGroup( mMainBoxGroup.Screen, Orientation.Horizontal );
                            mMainBoxGroup.AddChild( mFreezePositionBoxGroup, 2 );

                            var freezePositionLabel = new Label( mMainBoxGroup.Screen, i18n.Physics.FreezePosition, Anchor.Start );
                            freezePositionLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
                            mFreezePositionBoxGroup.AddChild( freezePositionLabel );

                            // The loop index serves three roles: it is the check box Tag, the axis
                            // later sent with the change, and the index into TransformFieldFrames.
                            maFreezePositionCheckBoxes = new CheckBox[ 3 ];
                            var axisNames = new[] { "X", "Y", "Z" };
                            for( int i = 0; i < maFreezePositionCheckBoxes.Length; ++i )
                            {
                                maFreezePositionCheckBoxes[ i ] = new CheckBox( NodeInstance.SceneTab.NotebookTab.Screen, axisNames[ i ], i )
                                {
                                    Frame = NodeInstance.SceneTab.ProjectPane.Manager.TransformFieldFrames[ i ],
                                };
                                maFreezePositionCheckBoxes[ i ].ChangeHandler = OnChangeFreezePosition;
                                mFreezePositionBoxGroup.AddChild( maFreezePositionCheckBoxes[ i ], true );
                            }
                        }

                        // -1 refreshes all three axes.
                        UpdateFreezePositions( -1 );

                        if( mFreezeRotationBoxGroup == null )
                        {
                            mFreezeRotationBoxGroup = new BoxGroup( mMainBoxGroup.Screen, Orientation.Horizontal );
                            mMainBoxGroup.AddChild( mFreezeRotationBoxGroup, 3 );

                            var freezeRotationLabel = new Label( mMainBoxGroup.Screen, i18n.Physics.FreezeRotation, Anchor.Start );
                            freezeRotationLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
                            mFreezeRotationBoxGroup.AddChild( freezeRotationLabel );

                            maFreezeRotationCheckBoxes = new CheckBox[ 3 ];
                            var axisNames = new[] { "X", "Y", "Z" };
                            for( int i = 0; i < maFreezeRotationCheckBoxes.Length; ++i )
                            {
                                maFreezeRotationCheckBoxes[ i ] = new CheckBox( NodeInstance.SceneTab.NotebookTab.Screen, axisNames[ i ], i )
                                {
                                    Frame = NodeInstance.SceneTab.ProjectPane.Manager.TransformFieldFrames[ i ],
                                };
                                maFreezeRotationCheckBoxes[ i ].ChangeHandler = OnChangeFreezeRotation;
                                mFreezeRotationBoxGroup.AddChild( maFreezeRotationCheckBoxes[ i ], true );
                            }
                        }

                        UpdateFreezeRotations( -1 );

                        break;

                    // Static, Kinematic and any other type have no mass or freeze settings. Their
                    // rows are removed if an earlier Dynamic state created them.
                    default:

                        if( mMassBoxGroup != null )
                        {
                            mMainBoxGroup.RemoveChild( mMassBoxGroup );
                            mMassBoxGroup = null;
                        }

                        if( mFreezePositionBoxGroup != null )
                        {
                            mMainBoxGroup.RemoveChild( mFreezePositionBoxGroup );
                            mFreezePositionBoxGroup = null;
                            maFreezePositionCheckBoxes = null;
                        }

                        if( mFreezeRotationBoxGroup != null )
                        {
                            mMainBoxGroup.RemoveChild( mFreezeRotationBoxGroup );
                            mFreezeRotationBoxGroup = null;
                            maFreezeRotationCheckBoxes = null;
                        }

                        break;
                }
            }

            UpdateColliderType();
        }

        /// <summary>
        /// Works in two steps. With UI, it shows the collider type drop-down for every body type
        /// except CharacterController and rebuilds the settings rows for the current collider.
        /// Then, with or without UI, it runs the matching value update, which fills the new fields
        /// and rebuilds or clears mBVPrimitive. A CharacterController is treated as a capsule in
        /// both steps, whatever ColliderType holds.
        /// </summary>
        private void UpdateColliderType()
        {
            if( HasUI )
            {
                if( Component.BodyType != Physics.RigidBodyType.CharacterController )
                {
                    if( mColliderTypeDropDownBox == null )
                    {
                        // The list offers Box, Sphere, Capsule and Map, each with its collider
                        // type as Tag. Model has no entry, so it cannot be chosen here, and the
                        // selection below is left alone for it.
                        mColliderTypeDropDownBox = new DropDownBox( mMainBoxGroup.Screen, new List<DropDownItem>
                                                                                          {
                                                                                              new DropDownItem( mMainBoxGroup.Screen, i18n.Physics.PrimitiveBox, Physics.PhysicsColliderType.Box ),
                                                                                              new DropDownItem( mMainBoxGroup.Screen, i18n.Physics.PrimitiveSphere, Physics.PhysicsColliderType.Sphere ),
                                                                                              new DropDownItem( mMainBoxGroup.Screen, i18n.Physics.PrimitiveCapsule, Physics.PhysicsColliderType.Capsule ),
                                                                                              new DropDownItem( mMainBoxGroup.Screen, i18n.Physics.ColliderMap, Physics.PhysicsColliderType.Map )
                                                                                          } )
                        {
                            AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 30 ),
                        };
                        mMainBoxGroup.AddChild( mColliderTypeDropDownBox, 1 );
                        // As with body type, the choice is only sent. The settings rows change
                        // when ApplyMessage handles the SetColliderType message.
                        mColliderTypeDropDownBox.ChangeHandler = ( e ) =>
                        {
                            if( !NodeInstance.SceneTab.CanEditAsset )
                            {
                                return;
                            }
                            // The selected item's Tag is cast back to the collider type sent to
                            // the client.
                            Physics.PhysicsColliderType colliderType = (Physics.PhysicsColliderType) mColliderTypeDropDownBox.SelectedItem.Tag;
                            NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsColliderType
                                ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, colliderType );
                        };
                    }

                    // Skipped for Model, because First would find no item with that Tag and throw.
                    if( Component.ColliderType != Physics.PhysicsColliderType.Model )
                    {
                        mColliderTypeDropDownBox.SelectedItemIndex = mColliderTypeDropDownBox.Items.IndexOf( mColliderTypeDropDownBox.Items.First( x => (Physics.PhysicsColliderType) x.Tag == Component.ColliderType ) );
                    }
                }
                else
                {
                    if( mColliderTypeDropDownBox != null )
                    {
                        mMainBoxGroup.RemoveChild( mColliderTypeDropDownBox );
                        mColliderTypeDropDownBox = null;
                    }
                }

                // Created on first use after BuildUI and then kept; only its children are replaced
                // below.
                if( mColliderSettingsGroup == null )
                {
                    mColliderSettingsGroup = new BoxGroup( mMainBoxGroup.Screen, Orientation.Vertical );
                    mMainBoxGroup.AddChild( mColliderSettingsGroup );
                }

                // Removes the old rows and nulls the field references before new ones are made. An
                // update for a type no longer shown therefore finds null fields and fills no old
                // widget.
                ClearColliderSettingsUI();

                if( Component.BodyType != Physics.RigidBodyType.CharacterController )
                {
                    // Each case builds one row layout. The fields start empty and are filled by
                    // the value step at the end of this method.
                    switch( Component.ColliderType )
                    {
                        case Physics.PhysicsColliderType.Box:
                            var boxGroup = new BoxGroup( mColliderSettingsGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
                            mColliderSettingsGroup.AddChild( boxGroup );

                            var sizeLabel = new Label( mColliderSettingsGroup.Screen, i18n.Physics.Size );
                            sizeLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
                            boxGroup.AddChild( sizeLabel );

                            // Three fields in X, Y, Z order. They reuse the axis frames of the
                            // transform fields and share one handler that re-reads all three.
                            maBoxSizeEditBoxes = new EditBox[ 3 ];
                            for( int i = 0; i < maBoxSizeEditBoxes.Length; ++i )
                            {
                                maBoxSizeEditBoxes[ i ] = new EditBox( NodeInstance.SceneTab.NotebookTab.Screen, "", EditBox.FloatValidator )
                                {
                                    Frame = NodeInstance.SceneTab.ProjectPane.Manager.TransformFieldFrames[ i ],
                                };
                                maBoxSizeEditBoxes[ i ].FocusHandler = EditBox.SelectAll;
                                maBoxSizeEditBoxes[ i ].ValidateHandler = maBoxSizeEditBoxes[ i ].BlurHandler = OnChangeBoxSize;
                                boxGroup.AddChild( maBoxSizeEditBoxes[ i ], true );
                            }

                            break;

                        case Physics.PhysicsColliderType.Sphere:
                            var sphereGroup = new BoxGroup( mColliderSettingsGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
                            mColliderSettingsGroup.AddChild( sphereGroup );

                            var radiusLabel = new Label( mColliderSettingsGroup.Screen, i18n.Physics.Radius );
                            radiusLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
                            sphereGroup.AddChild( radiusLabel );

                            mSphereRadiusEditBox = new EditBox( NodeInstance.SceneTab.NotebookTab.Screen, "", EditBox.FloatValidator );
                            mSphereRadiusEditBox.FocusHandler = EditBox.SelectAll;
                            mSphereRadiusEditBox.ValidateHandler = mSphereRadiusEditBox.BlurHandler = OnChangeSphereRadius;
                            sphereGroup.AddChild( mSphereRadiusEditBox, true );

                            break;

                        case Physics.PhysicsColliderType.Capsule:
                            AddCapsuleSettingsUI();
                            break;

                        case Physics.PhysicsColliderType.Model:
                            var modelGroup = new BoxGroup( mColliderSettingsGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
                            mColliderSettingsGroup.AddChild( modelGroup );

                            mModelNameLabel = new Label( modelGroup.Screen, "" );
                            modelGroup.AddChild( mModelNameLabel, true );

                            // The button shows only an icon; clicking it opens the asset picker
                            // for models.
                            var addOrRemoveModelButton = new Button( modelGroup.Screen, "", NodeInstance.SceneTab.ProjectPane.Manager.AddOrRemoveIconTex, Anchor.Start );
                            modelGroup.AddChild( addOrRemoveModelButton );
                            addOrRemoveModelButton.ClickHandler = ( e ) =>
                            {
                                // The current model is passed as in use only if its id is set and
                                // still names a project entry that is not trashed. A missing or
                                // trashed model yields an empty list.
                                List<ushort> aUsedAssetIds = new List<ushort>();
                                if( Component.ModelId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue( Component.ModelId, out ProjectEntry assetEntry ) && !( (ProjectAssetEntry) assetEntry ).IsTrashed )
                                {
                                    aUsedAssetIds.Add( Component.ModelId );
                                }
                                SelectAssetPopup popup = new SelectAssetPopup( NodeInstance.SceneTab.ProjectPane );
                                popup.Open
                                    (
                                    i18n.Common.SelectModel,
                                    ProjectEntryType.Model,
                                    i18n.Common.CreateModel,
                                    false,
                                    aUsedAssetIds,
                                    this,
                                    ( _uiModelId, _bAdded ) =>
                                    {
                                        // The picker reports the chosen id and whether it was
                                        // added. A removal sends ushort.MaxValue, the value this
                                        // code uses to mean no model.
                                        NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsModelId
                                            (
                                            NodeInstance.SceneTab.Scene.Id,
                                            NodeInstance.SceneNode.NodeId,
                                            Component.ComponentId,
                                            _bAdded ? _uiModelId : ushort.MaxValue );
                                    },
                                    null
                                    );
                            };

                            break;

                        case Physics.PhysicsColliderType.Map:
                            var mapGroup = new BoxGroup( mColliderSettingsGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
                            mColliderSettingsGroup.AddChild( mapGroup );

                            mMapNameLabel = new Label( mapGroup.Screen, "" );
                            mapGroup.AddChild( mMapNameLabel, true );

                            var addOrRemoveMapButton = new Button( mapGroup.Screen, "", NodeInstance.SceneTab.ProjectPane.Manager.AddOrRemoveIconTex, Anchor.Start );
                            mapGroup.AddChild( addOrRemoveMapButton );
                            // Same picker flow as the model button, for map assets;
                            // ushort.MaxValue again clears the choice.
                            addOrRemoveMapButton.ClickHandler = ( e ) =>
                            {
                                List<ushort> aUsedAssetIds = new List<ushort>();
                                if( Component.MapId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue( Component.MapId, out ProjectEntry assetEntry ) && !( (ProjectAssetEntry) assetEntry ).IsTrashed )
                                {
                                    aUsedAssetIds.Add( Component.MapId );
                                }
                                SelectAssetPopup popup = new SelectAssetPopup( NodeInstance.SceneTab.ProjectPane );
                                popup.Open
                                    (
                                    i18n.Common.SelectMap,
                                    ProjectEntryType.Map,
                                    i18n.Common.CreateMap,
                                    false,
                                    aUsedAssetIds,
                                    this,
                                    ( _uiMapId, _bAdded ) =>
                                    {
                                        NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsMapId
                                            (
                                            NodeInstance.SceneTab.Scene.Id,
                                            NodeInstance.SceneNode.NodeId,
                                            Component.ComponentId,
                                            _bAdded ? _uiMapId : ushort.MaxValue );
                                    },
                                    null
                                    );
                            };

                            break;
                    }
                }
                else
                {
                    // Character controllers always get the capsule radius and height rows.
                    AddCapsuleSettingsUI();
                }
            }

            // Runs even without UI, so mBVPrimitive stays in step with Component. The capsule
            // update for CharacterController mirrors the UI branch above.
            if( Component.BodyType != Physics.RigidBodyType.CharacterController )
            {
                switch( Component.ColliderType )
                {
                    case Physics.PhysicsColliderType.Box:
                        UpdateBoxSize();
                        break;

                    case Physics.PhysicsColliderType.Sphere:
                        UpdateSphereRadius();
                        break;

                    case Physics.PhysicsColliderType.Capsule:
                        UpdateCapsule( true, true );
                        break;

                    case Physics.PhysicsColliderType.Model:
                        UpdateModel();
                        // Model and map colliders have no outline, so any earlier primitive is
                        // dropped.
                        mBVPrimitive = null;
                        break;

                    case Physics.PhysicsColliderType.Map:
                        UpdateMap();
                        mBVPrimitive = null;
                        break;
                }
            }
            else
            {
                UpdateCapsule( true, true );
            }
        }

        /// <summary>
        /// Adds a radius row and a height row for capsule settings. It is used both for Capsule
        /// colliders and for every CharacterController. mColliderSettingsGroup must already exist.
        /// </summary>
        private void AddCapsuleSettingsUI()
        {
            var radiusGroup = new BoxGroup( mColliderSettingsGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
            mColliderSettingsGroup.AddChild( radiusGroup );

            var radiusLabel = new Label( mColliderSettingsGroup.Screen, i18n.Physics.Radius );
            radiusLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
            radiusGroup.AddChild( radiusLabel );

            mCapsuleRadiusEditBox = new EditBox( NodeInstance.SceneTab.NotebookTab.Screen, "", EditBox.FloatValidator );
            mCapsuleRadiusEditBox.FocusHandler = EditBox.SelectAll;
            mCapsuleRadiusEditBox.ValidateHandler = mCapsuleRadiusEditBox.BlurHandler = OnChangeCapsuleRadius;
            radiusGroup.AddChild( mCapsuleRadiusEditBox, true );

            var heightGroup = new BoxGroup( mColliderSettingsGroup.Screen, Orientation.Horizontal ) { AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, 40 ), };
            mColliderSettingsGroup.AddChild( heightGroup );

            var heightLabel = new Label( mColliderSettingsGroup.Screen, i18n.Physics.Height );
            heightLabel.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
            heightGroup.AddChild( heightLabel );

            mCapsuleHeightEditBox = new EditBox( NodeInstance.SceneTab.NotebookTab.Screen, "", EditBox.FloatValidator );
            mCapsuleHeightEditBox.FocusHandler = EditBox.SelectAll;
            mCapsuleHeightEditBox.ValidateHandler = mCapsuleHeightEditBox.BlurHandler = OnChangeCapsuleHeight;
            heightGroup.AddChild( mCapsuleHeightEditBox, true );
        }

        /// <summary>
        /// Also works when the settings group was never built. It removes all settings rows and
        /// forgets the edit box references, so value updates skip those boxes until new fields are
        /// made.
        /// </summary>
        private void ClearColliderSettingsUI()
        {
            if( mColliderSettingsGroup != null )
            {
                mColliderSettingsGroup.Clear();
            }
            maBoxSizeEditBoxes = null;
            mSphereRadiusEditBox = null;
            mCapsuleRadiusEditBox = null;
            mCapsuleHeightEditBox = null;
        }

        /// <summary>
        /// Called on validate and on blur. Nothing is sent for a read-only scene or for text that
        /// does not parse as an invariant-culture float, such as "1,5". Otherwise the value is
        /// sent, and the box is reformatted once ApplyMessage handles SetMass.
        /// </summary>
        private void OnChangeMass( EditBox _editBox )
        {
            _editBox.ClearSelection();

            if( NodeInstance.SceneTab.CanEditAsset && float.TryParse( mMassEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float fMass ) )
            {
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsMass
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fMass );
            }
        }

        /// <summary>
        /// The check box Tag is the axis index, 0 to 2. Checked sends true and any other state
        /// sends false.
        /// </summary>
        private void OnChangeFreezePosition( CheckBox _checkBox, CheckBoxState _state )
        {
            if( NodeInstance.SceneTab.CanEditAsset )
            {
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsFreezePosition
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, (int) _checkBox.Tag, _state == CheckBoxState.Checked );
            }
        }

        /// <summary>
        /// Same as OnChangeFreezePosition, for rotation axes.
        /// </summary>
        private void OnChangeFreezeRotation( CheckBox _checkBox, CheckBoxState _state )
        {
            if( NodeInstance.SceneTab.CanEditAsset )
            {
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsFreezeRotation
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, (int) _checkBox.Tag, _state == CheckBoxState.Checked );
            }
        }

        /// <summary>
        /// Sends the whole vector built from all three fields, but only when it differs from
        /// Component.BoxSize. Committing an unchanged field therefore sends nothing.
        /// </summary>
        private void OnChangeBoxSize( EditBox _editBox )
        {
            _editBox.ClearSelection();

            if( NodeInstance.SceneTab.CanEditAsset )
            {
                Vector3 v3BoxSize = GetParsedBoxSizeFromFields();
                if( v3BoxSize != Component.BoxSize )
                {
                    NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsBoxSize
                        ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, v3BoxSize );
                }
            }
        }

        /// <summary>
        /// Each component is parsed on its own, and a field that does not parse gives 0 because
        /// TryParse sets its out value to 0 on failure. For example, "2", "abc", "1.5" yields (2,
        /// 0, 1.5). The box fields must exist.
        /// </summary>
        private Vector3 GetParsedBoxSizeFromFields()
        {
            float.TryParse( maBoxSizeEditBoxes[ 0 ].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float x );
            float.TryParse( maBoxSizeEditBoxes[ 1 ].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float y );
            float.TryParse( maBoxSizeEditBoxes[ 2 ].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float z );
            return new Vector3( x, y, z );
        }

        /// <summary>
        /// Same pattern as OnChangeMass, for the sphere radius.
        /// </summary>
        private void OnChangeSphereRadius( EditBox _editBox )
        {
            _editBox.ClearSelection();

            if( NodeInstance.SceneTab.CanEditAsset && float.TryParse( mSphereRadiusEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float fSphereRadius ) )
            {
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsSphereRadius
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fSphereRadius );
            }
        }

        /// <summary>
        /// Radius and height are sent as separate requests, so each resulting message refreshes
        /// only its own field.
        /// </summary>
        private void OnChangeCapsuleRadius( EditBox _editBox )
        {
            _editBox.ClearSelection();

            if( NodeInstance.SceneTab.CanEditAsset && float.TryParse( mCapsuleRadiusEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float fCapsuleRadius ) )
            {
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsCapsuleRadius
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fCapsuleRadius );
            }
        }

        private void OnChangeCapsuleHeight( EditBox _editBox )
        {
            _editBox.ClearSelection();

            if( NodeInstance.SceneTab.CanEditAsset && float.TryParse( mCapsuleHeightEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float fCapsuleHeight ) )
            {
                NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectPhysicsCapsuleHeight
                    ( NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fCapsuleHeight );
            }
        }

        /// <summary>
        /// Shows the mass rounded to six decimals, away from zero on ties. Invariant format lets
        /// OnChangeMass parse it back. For example, a mass of 2.5000004 shows as 2.5.
        /// </summary>
        private void UpdateMass()
        {
            if( mMassEditBox != null )
            {
                mMassEditBox.Text = Math.Round( Component.Mass, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
            }
        }

        /// <summary>
        /// Refreshes one axis, or all three when the index is -1; for example, 1 updates only the Y
        /// box. Does nothing while the freeze rows are absent.
        /// </summary>
        private void UpdateFreezePositions( int _iAxisIndex )
        {
            if( maFreezePositionCheckBoxes != null )
            {
                for( int i = 0; i < 3; ++i )
                {
                    if( _iAxisIndex == i || _iAxisIndex == -1 )
                    {
                        maFreezePositionCheckBoxes[ i ].CheckState = Component.FreezePosition[ i ] ? CheckBoxState.Checked : CheckBoxState.Unchecked;
                    }
                }
            }
        }

        /// <summary>
        /// Same as UpdateFreezePositions, for the rotation check boxes.
        /// </summary>
        private void UpdateFreezeRotations( int _iAxisIndex )
        {
            if( maFreezeRotationCheckBoxes != null )
            {
                for( int i = 0; i < 3; ++i )
                {
                    if( _iAxisIndex == i || _iAxisIndex == -1 )
                    {
                        maFreezeRotationCheckBoxes[ i ].CheckState = Component.FreezeRotation[ i ] ? CheckBoxState.Checked : CheckBoxState.Unchecked;
                    }
                }
            }
        }

        /// <summary>
        /// Ignores the call unless the collider is a box, so a late SetBoxSize for another type
        /// keeps the current outline. The outline is rebuilt even without UI.
        /// </summary>
        private void UpdateBoxSize()
        {
            if( Component.ColliderType == Physics.PhysicsColliderType.Box )
            {
                if( maBoxSizeEditBoxes != null )
                {
                    maBoxSizeEditBoxes[ 0 ].Text = Math.Round( Component.BoxSize.X, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
                    maBoxSizeEditBoxes[ 1 ].Text = Math.Round( Component.BoxSize.Y, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
                    maBoxSizeEditBoxes[ 2 ].Text = Math.Round( Component.BoxSize.Z, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
                }
                // Built from the stored size rather than the field text, so the outline follows
                // Component and not unsent edits.
                mBVPrimitive = new CraftStudio.Render.Primitives.Box( Component.BoxSize );
            }
        }

        /// <summary>
        /// Same guard for spheres. The outline is rebuilt from the stored radius on each call.
        /// </summary>
        private void UpdateSphereRadius()
        {
            if( Component.ColliderType == Physics.PhysicsColliderType.Sphere )
            {
                if( mSphereRadiusEditBox != null )
                {
                    mSphereRadiusEditBox.Text = Math.Round( Component.SphereRadius, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
                }
                mBVPrimitive = new SphereBV( Component.SphereRadius, 32 );
            }
        }

        /// <summary>
        /// The flags choose which field to rewrite, so a radius message leaves the height text
        /// untouched. The outline is rebuilt from both values either way. This applies to Capsule
        /// colliders and to every CharacterController.
        /// </summary>
        private void UpdateCapsule( bool _bRadius, bool _bHeight )
        {
            if( Component.ColliderType == Physics.PhysicsColliderType.Capsule || Component.BodyType == Physics.RigidBodyType.CharacterController )
            {
                if( _bRadius && mCapsuleRadiusEditBox != null )
                {
                    mCapsuleRadiusEditBox.Text = Math.Round( Component.CapsuleRadius, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
                }
                if( _bHeight && mCapsuleHeightEditBox != null )
                {
                    mCapsuleHeightEditBox.Text = Math.Round( Component.CapsuleHeight, 6, MidpointRounding.AwayFromZero ).ToString( CultureInfo.InvariantCulture.NumberFormat );
                }

                mBVPrimitive = new CapsuleBV( Component.CapsuleRadius, Component.CapsuleHeight, 16 );
            }
        }

        private void UpdateModel()
        {
            UpdateModelName();
        }

        /// <summary>
        /// Shows the no-model text and leaves the label unclickable unless the id is set and names
        /// an entry that is not trashed. In that case the label shows the entry's name, and
        /// clicking it opens that asset's tab.
        /// </summary>
        public void UpdateModelName()
        {
            if( mModelNameLabel != null )
            {
                string sModelName = i18n.Common.NoModelSelected;
                mModelNameLabel.ClickHandler = null;
                if( Component.ModelId != ushort.MaxValue )
                {
                    if( NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue( Component.ModelId, out ProjectEntry assetEntry ) && !( (ProjectAssetEntry) assetEntry ).IsTrashed )
                    {
                        // The click handler captures assetEntry from the lookup above.
                        sModelName = NodeInstance.SceneTab.ProjectPane.Project.EntriesById[ Component.ModelId ].Name;
                        mModelNameLabel.ClickHandler = ( e ) =>
                        {
                            NodeInstance.SceneTab.ProjectPane.OpenAssetTab( (ProjectAssetEntry) assetEntry );
                        };
                    }
                }
                mModelNameLabel.Text = sModelName;
            }
        }

        private void UpdateMap()
        {
            UpdateMapName();
        }

        /// <summary>
        /// Same rules as UpdateModelName, for the map.
        /// </summary>
        public void UpdateMapName()
        {
            if( mMapNameLabel != null )
            {
                string sMapName = i18n.Common.NoMapSelected;
                mMapNameLabel.ClickHandler = null;
                if( Component.MapId != ushort.MaxValue )
                {
                    if( NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue( Component.MapId, out ProjectEntry assetEntry ) && !( (ProjectAssetEntry) assetEntry ).IsTrashed )
                    {
                        sMapName = NodeInstance.SceneTab.ProjectPane.Project.EntriesById[ Component.MapId ].Name;
                        mMapNameLabel.ClickHandler = ( e ) =>
                        {
                            NodeInstance.SceneTab.ProjectPane.OpenAssetTab( (ProjectAssetEntry) assetEntry );
                        };
                    }
                }
                mMapNameLabel.Text = sMapName;
            }
        }

        private void UpdateTileSet()
        {
            UpdateTileSetName();
        }

        /// <summary>
        /// Same rules for the tile set; it writes only when mTileSetNameLabel is set.
        /// </summary>
        public void UpdateTileSetName()
        {
            if( mTileSetNameLabel != null )
            {
                string sTileSetName = i18n.Common.NoTileSetSelected;
                mTileSetNameLabel.ClickHandler = null;
                if( Component.TileSetId != ushort.MaxValue )
                {
                    if( NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue( Component.TileSetId, out ProjectEntry assetEntry ) && !( (ProjectAssetEntry) assetEntry ).IsTrashed )
                    {
                        sTileSetName = NodeInstance.SceneTab.ProjectPane.Project.EntriesById[ Component.TileSetId ].Name;
                        mTileSetNameLabel.ClickHandler = ( e ) =>
                        {
                            NodeInstance.SceneTab.ProjectPane.OpenAssetTab( (ProjectAssetEntry) assetEntry );
                        };
                    }
                }
                mTileSetNameLabel.Text = sTileSetName;
            }
        }

        /// <summary>
        /// Only drops references and does not remove widgets. Afterwards HasUI is false and updates
        /// touch only Component and mBVPrimitive. ClearColliderSettingsUI runs before
        /// mColliderSettingsGroup is nulled, so it still clears that group's children.
        /// </summary>
        public override void ClearUI()
        {
            mMainBoxGroup = null;
            mBodyTypeButtonSet = null;
            mMassBoxGroup = null;
            mMassEditBox = null;
            mFreezePositionBoxGroup = null;
            maFreezePositionCheckBoxes = null;
            mFreezeRotationBoxGroup = null;
            maFreezeRotationCheckBoxes = null;
            ClearColliderSettingsUI();
            mColliderTypeDropDownBox = null;
            mColliderSettingsGroup = null;
        }

        /// <summary>
        /// Nothing runs per frame; the collider outline is drawn in DrawHighlight.
        /// </summary>
        public override void Update( float _fElapsedTime )
        {
        }

        public override void Draw()
        {
        }

        /// <summary>
        /// Draws mBVPrimitive as lines at the node's global position and orientation. The matrix
        /// combines only rotation and translation, so node scale does not change the outline; its
        /// size comes from the component. Each line uses two indices, so 24 indices draw 12
        /// segments.
        /// </summary>
        public override void DrawHighlight()
        {
            Renderer renderer = NodeInstance.SceneTab.Renderer;

            if( mBVPrimitive != null )
            {
                // Paired with PopWorldMatrix below, so the renderer's matrix stack is restored for
                // later drawing.
                renderer.PushAbsoluteWorldMatrix( Matrix.CreateFromQuaternion( NodeInstance.SceneNode.GetGlobalOrientation() ) * Matrix.CreateTranslation( NodeInstance.SceneNode.ComputeGlobalMatrix().Translation ) );
                renderer.ApplyEffect();
                renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives( PrimitiveType.LineList, mBVPrimitive.Vertices, 0, mBVPrimitive.Vertices.Length, mBVPrimitive.LineIndices, 0, mBVPrimitive.LineIndices.Length / 2 );
                renderer.PopWorldMatrix();
            }
        }

        /// <summary>
        /// Peeks the type byte, lets Component consume the message, then rewinds to the saved
        /// position so the freeze cases can read it again. In those cases the first ReadByte skips
        /// the type byte and the second yields the axis. For example, a SetFreezePosition message
        /// whose next byte is 2 refreshes only the Z check box. All other types re-read their
        /// values from Component.
        /// </summary>
        public override void ApplyMessage( bool _bIsAck, NetBuffer _msg )
        {
            Physics.MessageType eType = (Physics.MessageType) _msg.PeekByte();

            long lPosition = _msg.Position;
            Component.ApplyMessage( _msg );
            _msg.Position = lPosition;

            switch( eType )
            {
                case Physics.MessageType.SetBodyType:
                    UpdateBodyType();
                    break;

                case Physics.MessageType.SetMass:
                    UpdateMass();
                    break;

                case Physics.MessageType.SetFreezePosition:
                    _msg.ReadByte();
                    int iPositionAxis = _msg.ReadByte();
                    UpdateFreezePositions( iPositionAxis );
                    break;

                case Physics.MessageType.SetFreezeRotation:
                    _msg.ReadByte();
                    int iRotationAxis = _msg.ReadByte();
                    UpdateFreezeRotations( iRotationAxis );
                    break;

                case Physics.MessageType.SetColliderType:
                    UpdateColliderType();
                    break;

                case Physics.MessageType.SetBoxSize:
                    UpdateBoxSize();
                    break;

                case Physics.MessageType.SetSphereRadius:
                    UpdateSphereRadius();
                    break;

                case Physics.MessageType.SetCapsuleRadius:
                    UpdateCapsule( true, false );
                    break;

                case Physics.MessageType.SetCapsuleHeight:
                    UpdateCapsule( false, true );
                    break;

                case Physics.MessageType.SetModelId:
                    UpdateModel();
                    break;

                case Physics.MessageType.SetMapId:
                    UpdateMap();
                    break;

                // Refreshes the tile set label if one exists.
                case Physics.MessageType.SetTileSetId:
                    UpdateTileSet();
                    break;
            }
        }
    }
}
