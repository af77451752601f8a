using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Xunit;

namespace CraftStudio.Tests
{
    // What several test files share: reflection on headless objects, and a bare Lidgren server playing the project server
    static class TestHelpers
    {
        const BindingFlags kDeclaredMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static void SetProperty(object _target, string _strName, object _value)
        {
            PropertyInfo property = null;
            for (var type = _target.GetType(); property == null; type = type.BaseType)
                property = type.GetProperty(_strName, kDeclaredMembers);
            property.SetValue(_target, _value);
        }

        static FieldInfo FindField(object _target, string _strName)
        {
            FieldInfo field = null;
            for (var type = _target.GetType(); field == null; type = type.BaseType)
                field = type.GetField(_strName, kDeclaredMembers);
            return field;
        }

        public static void SetField(object _target, string _strName, object _value)
        {
            FindField(_target, _strName).SetValue(_target, _value);
        }

        public static object GetField(object _target, string _strName)
        {
            return FindField(_target, _strName).GetValue(_target);
        }

        public static byte[] ToBytes(Asset _asset)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                _asset.Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        // A message as _write writes it, ready to read
        public static NetBuffer Echo(Action<NetBuffer> _write)
        {
            NetBuffer msg = new NetBuffer();
            _write(msg);
            msg.Position = 0;
            return msg;
        }

        // Signs _game in offline as the user stored in a new data folder (none when _strUsername is null)
        public static Authentication SignInOffline(CraftStudioClient _game, string _strUsername)
        {
            string strDataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(strDataPath);
            if (_strUsername != null) File.WriteAllLines(Path.Combine(strDataPath, Authentication.FileName), new[] { _strUsername, "" });
            Authentication authentication = new Authentication(strDataPath);
            MasterClient masterClient = (MasterClient)FormatterServices.GetUninitializedObject(typeof(MasterClient));
            SetProperty(masterClient, "OfflineMode", true);
            SetProperty(_game, "Authentication", authentication);
            SetProperty(_game, "MasterClient", masterClient);
            return authentication;
        }

        public static NetServer StartBareServer()
        {
            NetPeerConfiguration config = new NetPeerConfiguration("CraftStudio");
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            NetServer server = new NetServer(config);
            server.Start();
            return server;
        }

        // Runs the client and the server side until _condition holds, approving logins and collecting the data messages the server got
        public static void PumpUntil(NetServer _server, CraftStudio.Project.Client _client, Func<bool> _condition, List<NetIncomingMessage> _lMessages)
        {
            DateTime timeout = DateTime.Now.AddSeconds(10);
            while (!_condition())
            {
                Assert.True(DateTime.Now < timeout, "timed out");
                _client.Update(0.01f);

                NetIncomingMessage msg;
                while ((msg = _server.ReadMessage()) != null)
                {
                    if (msg.MessageType == NetIncomingMessageType.ConnectionApproval)
                    {
                        Assert.Equal((ushort)62, msg.ReadUInt16());
                        NetOutgoingMessage hail = _server.CreateMessage();
                        hail.Write(false);
                        hail.WritePadBits();
                        msg.SenderConnection.Approve(hail);
                    }
                    else if (msg.MessageType == NetIncomingMessageType.Data && _lMessages != null)
                    {
                        _lMessages.Add(msg);
                    }
                }
                Thread.Sleep(5);
            }
        }
    }
}
