/*
 * Builds the list entry for one project from a LiveProjectListEntry: a read-only description area
 * under a title bar, whose horizontal row shows a type icon, the name, the membership policy,
 * member counts and a join button. The button either adds the project to the game's local project
 * collections and main menu, or, once the project is there, makes it the main menu's active entry.
 */
using NuclearWinter.UI;
using NuclearWinter;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.i18n;
using CraftStudioCommon;
using CraftStudioCommon.Project;

namespace CraftStudio.Project
{
    class ProjectListEntryPanel : Group
    {

        Button mProjectJoinButton;

        public ProjectListEntryPanel(LiveProjectListEntry _entry, Screen _screen, UIManager _manager)
            : base(_screen)
        {

            this.HasDynamicHeight = true;

            RichTextArea richTextArea = new RichTextArea(this.Screen);
            richTextArea.PanelTex = _manager.Content.Load<Texture2D>("Sprites/Panels/ClearPanel");
            // Null, empty or whitespace descriptions are replaced by a placeholder, which is then
            // drawn with the default text color scaled by 0.5 to set it apart from a real
            // description.
            bool hasDescription = !string.IsNullOrWhiteSpace(_entry.Description);
            string description = hasDescription ? _entry.Description : Common.NoProjectDescription;
            richTextArea.ReplaceContent(RichTextSerialization.Deserialize(richTextArea, "\x000p\x0001" + description, true));
            richTextArea.TextBlocks[0].Color = hasDescription ? this.Screen.Style.DefaultTextColor : this.Screen.Style.DefaultTextColor * 0.5f;
            richTextArea.IsReadOnly = true;
            richTextArea.Padding = new Box(20, 15, 15, 15);
            richTextArea.AnchoredRect = AnchoredRect.CreateFull(2, 30, 2, 2);
            this.AddChild(richTextArea);

            Panel panel = new Panel(this.Screen, _manager.Content.Load<Texture2D>("Sprites/Panels/TitlePanel"), this.Screen.Style.PanelCornerSize);
            panel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 50);
            this.AddChild(panel);

            BoxGroup hboxGroup = new BoxGroup(this.Screen, Orientation.Horizontal, 0, Anchor.Center);
            hboxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(5, 5, 5, 30);
            this.AddChild(hboxGroup);

            // Any project type other than Game gets the movie icon.
            Image iconImage = new Image(this.Screen, _entry.CachedType == ProjectType.Game ? _manager.GameIconTex : _manager.MovieIconTex);
            hboxGroup.AddChild(iconImage);

            Label nameLabel = new Label(this.Screen, _entry.CachedName, Anchor.Start);
            nameLabel.WrapText = false;
            hboxGroup.AddChild(nameLabel, true);

            // A policy value outside the three cases leaves the string empty, so the label reads
            // ().
            string strMemberShipPolicy = "";
            switch (_entry.MembershipPolicy)
            {
                case ProjectMembershipPolicy.MembershipRequest:
                    strMemberShipPolicy = Common.CommunityProjectMembershipPolicyMembershipRequest;
                    break;
                case ProjectMembershipPolicy.Open:
                    strMemberShipPolicy = Common.CommunityProjectMembershipPolicyOpen;
                    break;
                case ProjectMembershipPolicy.Closed:
                    strMemberShipPolicy = Common.ProjectMembershipPolicyClosed;
                    break;
                default:
                    break;
            }

            Label membershipPolicyLabel = new Label(this.Screen, "(" + strMemberShipPolicy + ")", Anchor.Center);
            membershipPolicyLabel.WrapText = false;
            hboxGroup.AddChild(membershipPolicyLabel);

            Image memberCountIconImage = new Image(this.Screen, _manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MemberIcon"));
            // The icon and the count below use the default text color scaled to one half and three
            // quarters, so they read weaker than the name.
            memberCountIconImage.Color = this.Screen.Style.DefaultTextColor * 0.5f;
            hboxGroup.AddChild(memberCountIconImage);

            // The online part is appended only when someone is online: 5 members with 2 online
            // give 5 followed by the formatted online text, while 5 members with 0 online give
            // just 5.
            Label memberCountLabel = new Label(this.Screen, _entry.MemberCount + (_entry.OnlineMemberCount > 0 ? " " + string.Format(Common.OnlineProjectMemberInfo, _entry.OnlineMemberCount) : ""), Anchor.Center);
            memberCountLabel.Color = this.Screen.Style.DefaultTextColor * 0.75f;
            memberCountLabel.WrapText = false;
            hboxGroup.AddChild(memberCountLabel);
           
            // Checked once here to pick the initial caption; the click handler checks again
            // because the dictionary may have changed by the time of the click.
            bool hasProject = _manager.Game.ProjectEntriesByGuid.ContainsKey(_entry.Address.ProjectGUID);

            mProjectJoinButton = new Button(this.Screen, hasProject ? Common.OpenThisProject : Common.AddThisProject);
            // A first click on an unknown project adds it to both the list and the GUID index,
            // appends it to the main menu and relabels the button. From then on the GUID is found,
            // so clicks open the entry instead of adding it a second time.
            mProjectJoinButton.ClickHandler = delegate(Button e)
            {
                if (!_manager.Game.ProjectEntriesByGuid.ContainsKey(_entry.Address.ProjectGUID))
                {
                    _manager.Game.ProjectEntries.Add(_entry);
                    _manager.Game.ProjectEntriesByGuid[_entry.Address.ProjectGUID] = _entry;
                    _manager.MainMenu.AppendProjectEntry(_entry);
                    mProjectJoinButton.Text = Common.OpenThisProject;
                }
                else
                {
                    _manager.MainMenu.ActiveProjectEntry = _entry;
                }
            };
            hboxGroup.AddChild(mProjectJoinButton);
        }

    }


}
