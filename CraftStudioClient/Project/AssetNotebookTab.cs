/*
 * Notebook tab for one asset that counts its own unread notices, forwards each change to the
 * project pane's total, and maps the shortcut modifier plus S to opening the revision popup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.UI;

namespace CraftStudio.Project
{
    /// <summary>
    /// A tab that opens a specific asset of a project
    /// </summary>
    class AssetNotebookTab : NotebookTab
    {
        public AssetTabChannel AssetTabChannel { get; private set; }

        protected int miUnreadMessage = 0;
        
        public AssetNotebookTab(AssetTabChannel _channel, string _strText, Texture2D _iconTex) : base(_channel.ProjectPane.Notebook, _strText, _iconTex)
        {
            AssetTabChannel = _channel;

            // Each unread signal adds one to both counts; a read signal subtracts this tab's whole
            // count at once, so three unread signals then one read give +1, +1, +1, -3 to the
            // pane.
            OnUnreadStatusChanged = (bool _bUnread) =>
            {
                if (_bUnread)
                {
                    AssetTabChannel.ProjectPane.ChangeUnreadMessageCount(1);
                    miUnreadMessage++;
                }
                else
                {
                    AssetTabChannel.ProjectPane.ChangeUnreadMessageCount(-miUnreadMessage);
                    miUnreadMessage = 0;
                }
            };
        }

        protected override void OnKeyPress(Keys _key)
        {
            var ctrl = Screen.Game.InputMgr.IsShortcutKeyDown();

            // /!\ Shorcuts aren't localized
            if (ctrl)
            {
                // Do manual revision
                if (_key == Keys.S)
                {
                    AssetTabChannel.OpenCreateRevisionPopup();
                    // Returning here keeps the base from also handling S.
                    return;
                }
            }
            
            base.OnKeyPress(_key);
        }
    }
}
