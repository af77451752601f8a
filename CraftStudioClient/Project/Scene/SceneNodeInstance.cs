/*
 * Holds the runtime side of one scene node: one ComponentInstance per component, keyed by
 * component id, plus the inspector panels shown while the node is the selected one in its
 * SceneTab. Instances are built by reflection from a type lookup in ComponentInstance.Instances
 * and kept in sync through OnComponentAdded and OnComponentRemoved. Inspector UI is only built for
 * the tab's selected node, either as components arrive or all at once through SetupComponentsUI.
 * Update forwards the elapsed time to every component's instance, and Dispose releases them once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CraftStudio.Project.Scene.Components;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using NuclearWinter.UI;

namespace CraftStudio.Project.Scene
{
    class SceneNodeInstance : IDisposable
    {
        /// <summary>
        /// Inspector box per component id, added to the tab's ComponentsBoxGroup; only filled while
        /// this node is selected.
        /// </summary>
        public Dictionary<UInt16, Group> maComponentUIs;

        private bool mbDisposed = false;
        public SceneTab SceneTab { get; private set; }
        public SceneNode SceneNode { get; private set; }
        public TransformInstance TransformInstance { get; private set; }
        public Dictionary<UInt16, ComponentInstance> ComponentInstances { get; private set; }

        public SceneNodeInstance(SceneTab _sceneTab, SceneNode _node)
        {
            SceneTab         = _sceneTab;
            SceneNode        = _node;
            ComponentInstances = new Dictionary<UInt16, ComponentInstance>();
            maComponentUIs     = new Dictionary<UInt16, Group>();

            foreach (Component comp in _node.AllComponents)
                OnComponentAdded(comp);

            // Runs after the loop, so the node's Transform must be among AllComponents, or the
            // dictionary lookup throws.
            TransformInstance= (TransformInstance)ComponentInstances[_node.Transform.ComponentId];
        }

        public void OnComponentAdded(Component _component)
        {
            // Looks up the instance type registered for the component's type and calls its
            // (SceneNodeInstance, component type) constructor; an id already present is replaced
            // with the new instance.
            ComponentInstances[_component.ComponentId] = (ComponentInstance)ComponentInstance.Instances[_component.GetType()].GetConstructor(new Type[] { typeof(SceneNodeInstance), _component.GetType() }).Invoke(new Object[] { this, _component });

            // UI is built only when this node is the one shown in the inspector.
            if ((SceneTab.SelectedSceneNode != null) && (SceneTab.SelectedSceneNode.NodeId == SceneNode.NodeId))
                SetupComponentUI(_component);
        }

        public void OnComponentRemoved(UInt16 _uiComponentId)
        {
            // The UI is cleared and the instance disposed before its entries are dropped from the
            // dictionaries.
            ComponentInstances[_uiComponentId].ClearUI();
            ComponentInstances[_uiComponentId].Dispose();

            if ((SceneTab.SelectedSceneNode != null) && (SceneTab.SelectedSceneNode.NodeId == SceneNode.NodeId))
            {
                SceneTab.ComponentsBoxGroup.RemoveChild(maComponentUIs[_uiComponentId]);
                maComponentUIs.Remove(_uiComponentId);
            }

            ComponentInstances.Remove(_uiComponentId);
        }

        public void Dispose()
        {
            // Repeat calls do nothing, so double disposal is harmless.
            if (mbDisposed)
                return;

            foreach (ComponentInstance component in ComponentInstances.Values)
            {
                component.Dispose();
            }

            ComponentInstances.Clear();
            mbDisposed = true;
        }

        public Boolean IsDisposed
        {
            get { return mbDisposed; }
        }

        internal void SetupComponentsUI()
        {
            foreach (Component comp in SceneNode.AllComponents)
                SetupComponentUI(comp);
        }

        private void SetupComponentUI(Component _component)
        {
            ComponentInstance inst = ComponentInstances[_component.ComponentId];

            // Each component gets a box holding a content panel set 15 pixels down and a 40-pixel
            // title bar anchored at the top.
            Group componentUIBox = new Group(SceneTab.NotebookTab.Screen);
            maComponentUIs[_component.ComponentId] = componentUIBox;
            componentUIBox.HasDynamicHeight = true;
            SceneTab.ComponentsBoxGroup.AddChild(componentUIBox);

            Panel componentUIPanel = new Panel(SceneTab.NotebookTab.Screen, SceneTab.NotebookTab.Screen.Style.Panel, SceneTab.NotebookTab.Screen.Style.PanelCornerSize);
            componentUIPanel.Padding      = new Box(16, 6, 6, 6);
            componentUIPanel.AnchoredRect = AnchoredRect.CreateFull(0, 15, 0, 0);
            componentUIPanel.HasDynamicHeight = true; 
            componentUIBox.AddChild(componentUIPanel);

            Group inspectorGroup = new Group(SceneTab.NotebookTab.Screen);
            // The instance fills its own inspector controls into this group.
            inst.BuildUI(inspectorGroup);
            componentUIPanel.AddChild(inspectorGroup);

            Panel titlePane = new Panel(SceneTab.NotebookTab.Screen, SceneTab.ProjectPane.Manager.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Sprites/Panels/TitlePanel"), 20);
            titlePane.Padding      = new Box(5, 5, 15, 5);
            titlePane.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            componentUIBox.AddChild(titlePane);

            BoxGroup titlePaneContainer = new BoxGroup(SceneTab.NotebookTab.Screen, Orientation.Horizontal, 0, Anchor.Left);
            titlePaneContainer.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 20);
            titlePane.AddChild(titlePaneContainer);

            // The title is looked up by instance type name plus "Title", e.g.
            // "TransformInstanceTitle".
            Label titleLabel = new Label(SceneTab.NotebookTab.Screen, i18n.GameObjectComponents.ResourceManager.GetString(inst.GetType().Name + "Title", i18n.GameObjectComponents.Culture), Anchor.Center);
            titleLabel.Font = SceneTab.NotebookTab.Screen.Style.SmallFont;
            titlePaneContainer.AddChild(titleLabel, true);

            // The Transform gets no delete button, so it cannot be deleted from the inspector.
            if (!(_component is Transform))
            {
                Microsoft.Xna.Framework.Graphics.Texture2D symbolTexture = SceneTab.ProjectPane.Manager.TrashIcon;
                String tooltip = i18n.Common.DeleteGameObjectComponent;

                Button deleteComponentButton = new Button(SceneTab.NotebookTab.Screen, SceneTab.ProjectPane.Manager.TrashIconStyle,
                    "", symbolTexture, Anchor.Left, tooltip);
                deleteComponentButton.Padding = new Box(0);
                titlePaneContainer.AddChild(deleteComponentButton);

                deleteComponentButton.ClickHandler = (Button button) =>
                    {
                        // Only sends a delete request; the UI and instance are removed later
                        // through OnComponentRemoved.
                        SceneTab.ProjectPane.Client.DeleteGameObjectComponent(SceneTab.Scene.Id, this.SceneNode.NodeId, _component.ComponentId);
                    };
            }
        }

        /// <summary>
        /// Asks each instance to drop its controls; the boxes in maComponentUIs are left untouched.
        /// </summary>
        internal void ClearComponentsUI()
        {
            foreach (Component comp in SceneNode.AllComponents)
            {
                ComponentInstance inst = ComponentInstances[comp.ComponentId];
                inst.ClearUI();
            }
        }

        /// <summary>
        /// Iterates the node's components, so each must have a matching instance or the lookup
        /// throws.
        /// </summary>
        public void Update(float _fElapsedTime)
        {
            foreach (Component comp in SceneNode.AllComponents)
            {
                ComponentInstances[comp.ComponentId].Update(_fElapsedTime);
            }
        }
    }
}
