/*
 * Empty list panel that only passes the style's list view frame and corner size to the Panel base.
 */
using CraftStudioCommon;
using NuclearWinter.UI;

namespace CraftStudio
{
    class ProjectsListView : Panel
    {

        public ProjectsListView(Screen _screen, UIManager _manager)
            : base(_screen, _screen.Style.ListViewStyle.ListViewFrame, _screen.Style.ListViewStyle.ListViewFrameCornerSize)
        {
        }

    }
}
