namespace CraftStudioMasterCommon.Store
{
    // A game shown in the home pane's library; the description is serialized rich text.
    public class GameInfo
    {
        public readonly string Slug;
        public readonly string Title;
        public readonly string Description;

        public GameInfo(string _strSlug, string _strTitle, string _strDescription)
        {
            Slug = _strSlug;
            Title = _strTitle;
            Description = _strDescription;
        }
    }
}
