/*
 * Groups a host name, port and project GUID, set together by the constructor and left as public
 * writable fields.
 */
using System;

namespace CraftStudioCommon
{
    public class ProjectAddress
    {
        public string Hostname;
        public int Port;
        public Guid ProjectGUID;

        public ProjectAddress(string _strHostname, int _iPort, Guid _projectGuid)
        {
            Hostname = _strHostname;
            Port = _iPort;
            ProjectGUID = _projectGuid;
        }
    }
}
