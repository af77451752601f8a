/*
 * Holds an open project's settings, its entries indexed by id and at the root by type, and its
 * members indexed by id and by username. Only the settings pass through Serialize and Deserialize.
 * The entry and member tables stay empty on a deserialized project.
 */
using System;
using System.Collections.Generic;
using CraftStudioCommon.Project;
using Lidgren.Network;

namespace CraftStudioCommon.ProjectData
{
    // An open project: its settings (sent with ServerMessageType.OpenProject), entries and members.
    public class Project
    {
        public Guid GUID;
        public ProjectType Type;
        public string Name;
        public string Description;
        public ProjectMembershipPolicy MembershipPolicy;
        public ProjectMember.MemberRole DefaultMemberRole;
        public ushort StartupSceneId = CraftStudioCommon.Network.Client.InvalidTicketId;
        public ushort ScriptAPIVersion;

        public Dictionary<ushort, ProjectEntry> EntriesById = new Dictionary<ushort, ProjectEntry>();
        public Dictionary<ProjectEntryType, List<ProjectEntry>> RootEntriesByType = new Dictionary<ProjectEntryType, List<ProjectEntry>>();
        public Dictionary<ushort, ProjectMember> MembersById = new Dictionary<ushort, ProjectMember>();
        public Dictionary<string, ProjectMember> MembersByName = new Dictionary<string, ProjectMember>();

        public Project()
        {
            // Nine types get a root list up front. Sprite, Database and Folder are not among them,
            // so indexing RootEntriesByType with one of those types throws KeyNotFoundException.
            foreach (ProjectEntryType type in new[] { ProjectEntryType.Model, ProjectEntryType.Map, ProjectEntryType.Scene, ProjectEntryType.TileSet, ProjectEntryType.Document,
                ProjectEntryType.ModelAnimation, ProjectEntryType.Script, ProjectEntryType.Sound, ProjectEntryType.Font })
            {
                RootEntriesByType[type] = new List<ProjectEntry>();
            }
        }

        //----------------------------------------------------------------------
        // Layout: guid, u8 type, string name, string description, u8 membership policy,
        // u8 default member role, u16 startup scene id, u16 script API version.
        public void Serialize(NetBuffer _buffer)
        {
            // The GUID is written as its 16 raw bytes with no length prefix, which is why
            // Deserialize reads exactly 16.
            _buffer.Write(GUID.ToByteArray());
            _buffer.Write((byte)Type);
            _buffer.Write(Name);
            _buffer.Write(Description);
            _buffer.Write((byte)MembershipPolicy);
            _buffer.Write((byte)DefaultMemberRole);
            _buffer.Write(StartupSceneId);
            _buffer.Write(ScriptAPIVersion);
        }

        public static Project Deserialize(NetBuffer _buffer)
        {
            // Builds the instance through the constructor so the root lists exist, then reads
            // fields in the exact order Serialize wrote them, since NetBuffer values carry no
            // tags.
            Project project = new Project();
            project.GUID = new Guid(_buffer.ReadBytes(16));
            project.Type = (ProjectType)_buffer.ReadByte();
            project.Name = _buffer.ReadString();
            project.Description = _buffer.ReadString();
            project.MembershipPolicy = (ProjectMembershipPolicy)_buffer.ReadByte();
            project.DefaultMemberRole = (ProjectMember.MemberRole)_buffer.ReadByte();
            project.StartupSceneId = _buffer.ReadUInt16();
            project.ScriptAPIVersion = _buffer.ReadUInt16();
            return project;
        }
    }
}
