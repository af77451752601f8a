/*
 * Builds the visual scripting editor inside its own padded panel, alongside a toolbox made of a
 * radio button strip and a scrolling list of entries. Each toolbox button carries a
 * VisualScriptingToolboxType in its Tag, which is handed to SetupToolbox both on click and once at
 * startup. The toolbox checkbox's state then decides the layout: the editor panel alone, or a
 * splitter with the editor on one side and the toolbox on the other, with the button strip above.
 * The editor's script setup runs last.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using NuclearWinter.Animation;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.Project.Font;
using CraftStudio.Project.Script.Visual;

namespace CraftStudio.Project.Script
{
	// Summary:
	//     Panel for script's configuration
	internal partial class ScriptTab : AssetTabChannel
	{
		#region Visual scripting related methods
		/// <summary>
		/// Default visual scripting editor setup
		/// </summary>
		private void CreateVisualScriptEditor()
		{
			mVisualScriptEditorPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ClearPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			mVisualScriptEditorPanel.Padding = new Box(6);
			mVisualScriptEditor = new VisualScriptEditor(NotebookTab.Screen, this);
			mVisualScriptEditorPanel.AddChild(mVisualScriptEditor);

			Group lToolboxBorder = new Group(NotebookTab.Screen);

			// Each button's Tag must hold a VisualScriptingToolboxType, because the click handler
			// and the initial SetupToolbox call cast Tag straight to that type.
			List<Button> lToolboxButtons = new List<Button>()
			{
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxEvents, null, Anchor.Auto, "",ScriptTab.VisualScriptingToolboxType.Events),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxFlow, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Flow),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxVariables, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Variables),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxMath, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Math),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxGameObject, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.GameObject),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxComponents, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Components),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxAssets, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Assets),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxInput, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Input),
				new Button(NotebookTab.Screen, i18n.VisualScripting.ToolboxMisc, null, Anchor.Auto, "", ScriptTab.VisualScriptingToolboxType.Miscellaneous),
			};
			mToolboxButtonSet = new RadioButtonSet(NotebookTab.Screen, lToolboxButtons, true);
			// The strip is 40 pixels tall at the top; the splitter below is offset 40 from the top
			// so the two do not overlap.
			mToolboxButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			Panel lToolboxContainer = new Panel(NotebookTab.Screen, ProjectPane.Manager.ContainerPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			lToolboxContainer.DoClipping = true;
			lToolboxContainer.EnableScrolling = true;
			lToolboxContainer.Padding = new Box(6);
			lToolboxBorder.AddChild(lToolboxContainer);
			mToolboxEntriesBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Vertical);
			lToolboxContainer.AddChild(mToolboxEntriesBoxGroup);
			mToolboxButtonSet.ClickHandler = delegate(RadioButtonSet _buttonSet, int _iButtonIndex)
			{
				SetupToolbox((ScriptTab.VisualScriptingToolboxType)_buttonSet.Buttons[_iButtonIndex].Tag);
			};
			// Fills the toolbox for the first button (Events) so the entries are not empty before
			// any click.
			SetupToolbox((ScriptTab.VisualScriptingToolboxType)mToolboxButtonSet.Buttons[0].Tag);

			mToolboxSplitter = new Splitter(NotebookTab.Screen, Direction.Left);
			mToolboxSplitter.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
			// Both panes keep at least 200 pixels when the splitter is dragged.
			mToolboxSplitter.FirstPaneMinSize = 200;
			mToolboxSplitter.SecondPaneMinSize = 200;
			mToolboxSplitter.SecondPane = lToolboxBorder;
			// The Parent check keeps the checkbox from being added twice if this method runs
			// again; it goes in at index 3 of the top box group.
			if (mScriptToolboxCheckbox.Parent == null)
				mTopBoxGroup.AddChild(mScriptToolboxCheckbox, 3);

			// Clearing first drops any earlier content, so only the layout chosen below remains.
			mScriptEditorContainer.Clear();
			// When unchecked, the splitter and the button strip are built but not attached, so the
			// toolbox stays hidden.
			if (mScriptToolboxCheckbox.CheckState != CheckBoxState.Checked)
				mScriptEditorContainer.AddChild(mVisualScriptEditorPanel);
			else
			{
				mToolboxSplitter.FirstPane = mVisualScriptEditorPanel;
				mScriptEditorContainer.AddChild(mToolboxSplitter);
				mScriptEditorContainer.AddChild(mToolboxButtonSet);
			}

			// Runs after the editor is placed in the container, as the final step.
			mVisualScriptEditor.SetupScript();
		}
		#endregion
	}
}
