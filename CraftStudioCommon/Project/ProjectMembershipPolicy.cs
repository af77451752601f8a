/*
 * Byte-backed values fixed explicitly at 0, 1 and 2, so reordering the members leaves their
 * numbers unchanged.
 */
namespace CraftStudioCommon.Project
{
    public enum ProjectMembershipPolicy : byte
    {
        MembershipRequest = 0,
        Closed = 1,
        Open = 2,
    }
}
