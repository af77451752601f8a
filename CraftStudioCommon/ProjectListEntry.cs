using System;
using System.Collections.Generic;

namespace CraftStudioCommon
{
    public class ProjectListEntry
    {
        // The first one is the community hub (trashing there is limited for members who can't delete).
        public static List<ProjectListEntry> FeaturedProjects = new List<ProjectListEntry>
        {
            new ProjectListEntry(new ProjectAddress("community-hub.example", 4232, new Guid("6f1d3c52-2a47-4b8e-9d1f-0c5e7a3b9e21")), ProjectType.Game, "Community Hub"),
        };

        public ProjectAddress Address;
        public ProjectType CachedType;
        public string CachedName;

        public ProjectListEntry(ProjectAddress _address, ProjectType _type, string _strName)
        {
            Address = _address;
            CachedType = _type;
            CachedName = _strName;
        }
    }
}
