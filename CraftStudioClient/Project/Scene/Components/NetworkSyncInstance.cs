/*
 * Editor-side instance of a network sync component in a scene. It keeps the component data and
 * gives it a 30-pixel-high UI group with no widgets. It does nothing per frame or when drawn, and
 * hands every incoming network message to the component's own ApplyMessage.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.ProjectData.Components;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;

namespace CraftStudio.Project.Scene.Components
{
    [System.Reflection.Obfuscation(ApplyToMembers = false, Feature = "renaming")]
    class NetworkSyncInstance : ComponentInstance
    {
        public NetworkSync Component { get; private set; }


        public NetworkSyncInstance(SceneNodeInstance _nodeInstance, NetworkSync _component)
            : base(_nodeInstance)
        {
            Component = _component;
        }


        public override void BuildUI(Group _group)
        {
            _group.Height = 30;
        }


        public override void ClearUI()
        {

        }


        public override void Update(float _fElapsedTime)
        {
        }


        public override void Draw()
        {
        }


        public override void ApplyMessage(bool _bIsAck, NetBuffer _msg)
        {
            // _bIsAck is not checked, so acknowledgements of local changes and remote changes are
            // applied the same way.
            Component.ApplyMessage(_msg);
        }
    }
}
