/*
 * Extends a project list entry with live listing data: membership policy, description, online and
 * total member counts, and a launch time; the constructor sets only the description.
 */
using CraftStudioCommon;

namespace CraftStudio.Project
{
    class LiveProjectListEntry: ProjectListEntry
    {
        public CraftStudioCommon.Project.ProjectMembershipPolicy MembershipPolicy;
        public string Description;
        public ushort OnlineMemberCount;
        public ushort MemberCount;
        public long LaunchTime;

        public LiveProjectListEntry(ProjectAddress _address, ProjectType _type, string _strName, string _strDescription) : base(_address, _type, _strName)
        {
            Description = _strDescription;
        }
    }
}
