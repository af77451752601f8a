/*
 * Holds the project server's port, authentication switch, streaming queue size and administrator
 * names, and saves or loads them as one versioned binary record. WriteToFile emits the current
 * layout. ReadFromFile accepts versions up to that one and overwrites the fields only after the
 * whole record has been read, so an IO or access failure keeps the values already in the object.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CraftStudioCommon
{
    // The local project server's settings (ServerManagerSettings.cfg), edited by the server manager.
    public class ServerSettings
    {
        public const ushort CurrentFormatVersion = 1;
        public const int RecommendedStreamingQueueSize = 50;
        public const int UnlimitedStreamingQueueSize = 0;

        public int Port = 4232;
        public bool ClientAuthentication;
        public int StreamingQueueSize = RecommendedStreamingQueueSize;
        public List<string> Administrators = new List<string>();

        //----------------------------------------------------------------------
        // A missing or unreadable file leaves the defaults.
        public void ReadFromFile(string _strPath)
        {
            try
            {
                using (FileStream stream = File.OpenRead(_strPath))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    ushort uiFormatVersion = reader.ReadUInt16();
                    // A file from a newer format is ignored outright, keeping the current values
                    // rather than misreading fields.
                    if (uiFormatVersion > CurrentFormatVersion)
                        return;

                    // A truncated file throws EndOfStreamException, which is an IOException,
                    // before any field is assigned, so partial data never mixes with the existing
                    // values.
                    int iPort = reader.ReadInt32();
                    bool bClientAuthentication = reader.ReadBoolean();
                    int iStreamingQueueSize = reader.ReadInt32();
                    int iAdministratorCount = reader.ReadInt32();
                    List<string> lAdministrators = new List<string>();
                    // A zero or negative count yields an empty administrator list.
                    for (int i = 0; i < iAdministratorCount; i++)
                    {
                        lAdministrators.Add(reader.ReadString());
                    }

                    Port = iPort;
                    ClientAuthentication = bClientAuthentication;
                    StreamingQueueSize = iStreamingQueueSize;
                    Administrators = lAdministrators;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void WriteToFile(string _strPath)
        {
            using (FileStream stream = File.Create(_strPath))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Field order must mirror ReadFromFile: version, port, flag, queue size, count,
                // then each name with BinaryWriter's length prefix.
                writer.Write(CurrentFormatVersion);
                writer.Write(Port);
                writer.Write(ClientAuthentication);
                writer.Write(StreamingQueueSize);
                writer.Write(Administrators.Count);
                foreach (string strAdministrator in Administrators)
                {
                    writer.Write(strAdministrator);
                }
            }
        }
    }
}
