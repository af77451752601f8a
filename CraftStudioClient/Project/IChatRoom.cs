/*
 * Chat display target: appends text, optionally colored, or clears it.
 */
namespace CraftStudio.Project {
	interface IChatRoom {
		void AppendToChat( string _strText );
		void AppendToChat( string _strText, Microsoft.Xna.Framework.Color _color );
		void ClearChat();
	}
}
