/*
 * Serves as the base for the per-node objects that a scene uses for each data component. Each
 * instance keeps the SceneNodeInstance it was created for. Subclasses supply inspector UI building
 * and clearing, per-frame update, drawing and handling of network messages. The static Instances
 * table pairs each data component type with its instance class. CreateTransformGroup is a shared
 * helper that builds a labelled row of edit boxes, and Dispose only raises a flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using CraftStudio.Project.Scene.Components;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudioCommon.ProjectData.Components;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework.Graphics;
using Lidgren.Network;

namespace CraftStudio.Project.Scene.Components
{
  abstract class ComponentInstance : IDisposable
  {
    /// <summary>
    /// Maps each project-data component type to the instance class that stands for it; for example,
    /// looking up typeof(Camera) yields CameraInstance. It holds eight pairs.
    /// </summary>
    public static Dictionary<Type, Type> Instances = new Dictionary<Type, Type>()
      {
        { typeof(Transform), typeof(TransformInstance) },
        { typeof(Camera), typeof(CameraInstance) },
        { typeof(ModelRenderer), typeof(ModelRendererInstance) },
        { typeof(MapRenderer), typeof(MapRendererInstance) },
        { typeof(TextRenderer), typeof(TextRendererInstance) },
        { typeof(ScriptedBehavior), typeof(ScriptedBehaviorInstance) },
        { typeof(Physics), typeof(PhysicsInstance) },
        { typeof(NetworkSync), typeof(NetworkSyncInstance) }
      };

    public SceneNodeInstance NodeInstance { get; private set; }
    /// <summary>
    /// Only the base Dispose sets this, so an override that skips calling base leaves it false.
    /// </summary>
    protected Boolean mbDisposed = false;

    public ComponentInstance(SceneNodeInstance _nodeInstance)
    {
      NodeInstance = _nodeInstance;
    }

    public abstract void BuildUI(Group _group);
    public abstract void ClearUI();

    /// <summary>
    /// Lays the group out top-down: an optional 30x30 icon at x=5, a small-font label 30 high, then
    /// a horizontal row 40 high at y=30 holding _iFieldCount edit boxes. Box i takes its frame from
    /// TransformFieldFrames[i], so the count must not exceed that collection's size.
    /// </summary>
    protected Group CreateTransformGroup(Texture2D _iconTex, String _strText, int _iFieldCount, Func<Char, bool> _textEnteredHandler, Action<EditBox> _changeHandler, out EditBox[] _aEditBoxes)
    {
      Group groupTransform = new Group(NodeInstance.SceneTab.NotebookTab.Screen);
      groupTransform.HasDynamicHeight = true;

      Image imageIcon;
      if (_iconTex != null)
      {
        imageIcon = new Image(NodeInstance.SceneTab.NotebookTab.Screen, _iconTex, false);
        imageIcon.Color = imageIcon.Screen.Style.DefaultTextColor * 0.8f;
        imageIcon.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(5, 0, 30, 30);
        groupTransform.AddChild(imageIcon);
      }

      Label labelText = new Label(NodeInstance.SceneTab.NotebookTab.Screen, _strText, Anchor.Center);
      labelText.Font = NodeInstance.SceneTab.NotebookTab.Screen.Style.SmallFont;
      // The label is shifted right by 35, which is the icon's 5 offset plus its 30 width, only
      // when an icon was added.
      labelText.AnchoredRect = AnchoredRect.CreateTopAnchored((_iconTex != null) ? 35 : 0, 0, 0, 30);
      groupTransform.AddChild(labelText);

      BoxGroup boxFields = new BoxGroup(NodeInstance.SceneTab.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Left);
      boxFields.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 30, 0, 40);
      groupTransform.AddChild(boxFields);

      _aEditBoxes = new EditBox[_iFieldCount];
      for (int iEditBox = 0; iEditBox < _aEditBoxes.Length; ++iEditBox)
      {
        _aEditBoxes[iEditBox] = new EditBox(NodeInstance.SceneTab.NotebookTab.Screen, "", _textEnteredHandler);
        _aEditBoxes[iEditBox].Frame = NodeInstance.SceneTab.ProjectPane.Manager.TransformFieldFrames[iEditBox];
        _aEditBoxes[iEditBox].FocusHandler = EditBox.SelectAll;
        // One handler serves both Enter-validation and losing focus, so an edit is reported
        // whichever way the user leaves the box.
        _aEditBoxes[iEditBox].ValidateHandler = _aEditBoxes[iEditBox].BlurHandler = _changeHandler;
        boxFields.AddChild(_aEditBoxes[iEditBox], true);
      }

      return groupTransform;
    }

    public abstract void Update(float _fElapsedTime);

    public abstract void ApplyMessage(Boolean _bIsAck, NetBuffer _msg);

    public virtual void Dispose()
    {
      mbDisposed = true;
    }

    public virtual void DrawHighlight()
    {
    }

    public abstract void Draw();
  }
}
