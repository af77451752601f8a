/*
 * A project-pane notebook tab that shows runtime output in a read-only log that scrolls to the
 * bottom. The tab and log are built once in the constructor; Open adds the tab back to the
 * notebook only if it is absent, then activates and focuses it. OnClosed notifies CloseHandler and
 * empties the log, so a reopened tab starts blank.
 */
using System;
using CraftStudio.Panes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudio.i18n;

namespace CraftStudio.Project
{
    class RuntimeReportTab : IProjectTab
    {
        public ProjectPane ProjectPane { get; private set; }
        public NotebookTab NotebookTab { get; private set; }

        public Action CloseHandler;

        private RichTextArea mRuntimeLog;

        /// <summary>
        /// Checks membership in the notebook's tab list, so a closed tab is reused rather than
        /// rebuilt.
        /// </summary>
        private bool IsOpen
        {
            get { return ProjectPane.Notebook.Tabs.Contains(NotebookTab); }
        }

        public RuntimeReportTab(ProjectPane _projectPane)
        {
            ProjectPane = _projectPane;
            NotebookTab = new NotebookTab(ProjectPane.Notebook, Common.RuntimeReport, (Texture2D) null) {Tag = this};

            mRuntimeLog = new RichTextArea(NotebookTab.Screen) {AnchoredRect = AnchoredRect.CreateFull(10)};
            NotebookTab.PageGroup.AddChild(mRuntimeLog);
            // New lines keep the view pinned to the bottom.
            mRuntimeLog.Scrollbar.ScrollToBottom = true;
            mRuntimeLog.IsReadOnly = true;
            mRuntimeLog.TextBlocks.Clear();
        }

        public void Open()
        {
            if (!IsOpen) ProjectPane.Notebook.Tabs.Add(NotebookTab);
            ProjectPane.Notebook.SetActiveTab(NotebookTab);

            NotebookTab.Screen.Focus(mRuntimeLog);
        }

        public void OnClosed()
        {
            if (CloseHandler != null) CloseHandler();

            mRuntimeLog.TextBlocks.Clear();
        }

        public void AppendToLog(string _strText)
        {
            // Each call adds a separate text block, so the log grows until the tab is closed.
            mRuntimeLog.TextBlocks.Add(new TextBlock(mRuntimeLog, _strText, TextBlockType.Normal, 0));
        }

        public void AppendToLog(string _strText, Color _color)
        {
            mRuntimeLog.TextBlocks.Add(new TextBlock(mRuntimeLog, _strText, _color, TextBlockType.Normal, 0));
        }
    }
}
