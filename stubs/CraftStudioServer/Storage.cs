// Stand-in of the CraftStudio project server: projects saved in the server manager's projects folder (<AppData>/CraftStudio/Projects/<guid>/), loaded at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;

namespace CraftStudioServer
{
    partial class ServerProject
    {
        public static readonly string ProjectsPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CraftStudio"), "Projects");

        bool mbIsDirty;
        readonly HashSet<ushort> mDirtyAssets = new HashSet<ushort>();

        public string FolderPath { get { return Path.Combine(ProjectsPath, Meta.GUID.ToString()); } }

        // Asset files by type folder: <id>.<ext>, revisions <id>.<revision>.<ext>; a map's file holds its chunks too
        string GetAssetPath(ProjectEntryType _type, ushort _uiAssetId, ushort _uiRevisionId)
        {
            return Path.Combine(Path.Combine(FolderPath, Asset.AssetTypeDirectories[_type]), _uiAssetId + (_uiRevisionId != NoId ? "." + _uiRevisionId : "") + "." + Asset.AssetTypeExtensions[_type]);
        }

        void WriteFile(string _strPath, byte[] _data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_strPath));
            File.WriteAllBytes(_strPath, _data);
        }

        void MarkDirty(ushort _uiAssetId = NoId)
        {
            mbIsDirty = true;
            if (_uiAssetId != NoId) mDirtyAssets.Add(_uiAssetId);
        }

        void DeleteAssetFiles(ProjectEntry _entry)
        {
            ProjectAssetEntry assetEntry = _entry as ProjectAssetEntry;
            if (assetEntry == null) return;
            foreach (ushort uiRevisionId in assetEntry.Revisions.Keys.Concat(new[] { NoId }))
            {
                string strPath = GetAssetPath(_entry.Type, _entry.Id, uiRevisionId);
                if (File.Exists(strPath)) File.Delete(strPath);
            }
        }

        // Project.dat: metadata, members, entries (parents first), game controls, whiteboard
        public void Save()
        {
            if (!mbIsDirty) return;
            mbIsDirty = false;

            foreach (ushort uiAssetId in mDirtyAssets)
            {
                Asset asset;
                if (maAssets.TryGetValue(uiAssetId, out asset)) WriteFile(GetAssetPath(asset.Type, uiAssetId, NoId), GetAssetData(asset, true));
            }
            mDirtyAssets.Clear();

            NetBuffer buffer = new NetBuffer();
            Meta.Serialize(buffer);
            buffer.Write((ushort)Meta.MembersById.Count);
            foreach (ProjectMember member in Meta.MembersById.Values) member.Serialize(buffer, false);
            List<ProjectEntry> lEntries = GetOrderedEntries();
            buffer.Write((ushort)lEntries.Count);
            foreach (ProjectEntry entry in lEntries) entry.Serialize(buffer);
            buffer.Write((ushort)mlGameControls.Count);
            foreach (GameControl control in mlGameControls) control.Serialize(buffer);
            byte[] whiteboardData = GetAssetData(mWhiteboard, false);
            buffer.Write(whiteboardData.Length);
            buffer.Write(whiteboardData);
            WriteFile(Path.Combine(FolderPath, "Project.dat"), buffer.PeekDataBuffer().Take(buffer.LengthBytes).ToArray());
        }

        public static ServerProject Load(Server _server, string _strFolderPath)
        {
            NetBuffer buffer = new NetBuffer { Data = File.ReadAllBytes(Path.Combine(_strFolderPath, "Project.dat")) };
            ServerProject project = new ServerProject(_server, CraftStudioCommon.ProjectData.Project.Deserialize(buffer));
            for (int i = buffer.ReadUInt16(); i > 0; i--)
            {
                ProjectMember member = ProjectMember.Deserialize(buffer, false);
                project.Meta.MembersById[member.Id] = member;
                project.Meta.MembersByName[member.Username] = member;
            }
            for (int i = buffer.ReadUInt16(); i > 0; i--)
            {
                ProjectEntry entry = ProjectEntry.Deserialize(buffer);
                project.Meta.EntriesById[entry.Id] = entry;
                project.GetSiblings(entry).Add(entry);
                ProjectAssetEntry assetEntry = entry as ProjectAssetEntry;
                if (assetEntry == null) continue;
                project.maAssets[entry.Id] = LoadAsset(entry.Id, File.ReadAllBytes(project.GetAssetPath(entry.Type, entry.Id, NoId)));
                project.maRevisions[entry.Id] = assetEntry.Revisions.Keys.ToDictionary(x => x, x => File.ReadAllBytes(project.GetAssetPath(entry.Type, entry.Id, x)));
            }
            for (int i = buffer.ReadUInt16(); i > 0; i--) project.mlGameControls.Add(GameControl.Deserialize(buffer));
            project.mWhiteboard = (Document)Asset.Deserialize(WhiteboardId, buffer.ReadBytes(buffer.ReadInt32()));
            return project;
        }
    }
}
