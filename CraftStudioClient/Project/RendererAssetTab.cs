/*
 * Adds shared 3D presence to an asset tab: subclasses set a Renderer and a controllable Camera,
 * and every other subscriber gets a PlayerRenderer showing their camera. Incoming
 * AssetCameraUpdate messages update both the pane's shared subscriber record and the matching
 * PlayerRenderer, while SendCameraUpdate throttles this client's own camera broadcasts. Player
 * renderers are created in AddSubscriber only once Renderer is set, so subscribers added before
 * that get no renderer until the list is rebuilt. DrawPlayers draws all player shapes first, then
 * all name labels in one SpriteBatch pass.
 */
using System.Collections.Generic;
using CraftStudio.Panes;
using CraftStudio.Render;
using CraftStudio.Render.Camera;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CraftStudio.Project
{
    abstract class RendererAssetTab : AssetTabChannel
    {
        /// <summary>
        /// Minimum time SendCameraUpdate must accumulate between camera checks.
        /// </summary>
        const float sfCameraNetUpdateInterval = 0.1f;

        public Renderer Renderer { get; protected set; }
        public BaseControllableCamera Camera { get; protected set; }

        /// <summary>
        /// Keyed by member id; AddSubscriber never adds this client's own id.
        /// </summary>
        private Dictionary<ushort, PlayerRenderer> maPlayerRenderersByMemberId;

        private float mfLastSentCameraTime = 0.0f;
        private Vector3 mvLastSentCameraPosition;
        private Quaternion mqLastSentCameraOrientation;

        public RendererAssetTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            maPlayerRenderersByMemberId = new Dictionary<ushort, PlayerRenderer>();
        }

        public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
        {
            switch (_msgType)
            {
                case ServerMessageType.AssetCameraUpdate:
                    {
                        // Fields are read in wire order: member id, position, then rotation read
                        // with a precision argument of 8.
                        ushort uiMemberId = _msg.ReadUInt16();
                        Vector3 vPosition = _msg.ReadVector3();
                        Quaternion qOrientation = _msg.ReadRotation(8);

                        Dictionary<ushort, AssetSubscriber> subscribers;
                        AssetSubscriber subscriber;
                        // The pose is also stored on the pane's shared subscriber record, so a
                        // PlayerRenderer created later by AddSubscriber starts at the last known
                        // pose.
                        if (ProjectPane.AssetSubscribersByChannel.TryGetValue(AssetEntry.Id, out subscribers) &&
                            subscribers.TryGetValue(uiMemberId, out subscriber))
                        {
                            subscriber.Position = vPosition;
                            subscriber.Orientation = qOrientation;
                        }
                        OnAssetCameraUpdated(uiMemberId, vPosition, qOrientation);
                        break;
                    }

                default:
                    base.ApplyAssetMessage(_msgType, _msg);
                    break;
            }
        }

        public override void ClearSubscriberList()
        {
            // Renderers go with the list; base then clears the chat room's user list.
            maPlayerRenderersByMemberId.Clear();
            base.ClearSubscriberList();
        }

        protected override void AddSubscriber(AssetSubscriber _assetSubscriber)
        {
            base.AddSubscriber(_assetSubscriber);

            // No renderer for this client itself and none while Renderer is null; assigning by key
            // replaces an earlier renderer for the same member.
            if (_assetSubscriber.MemberId != ProjectPane.Client.MemberId && Renderer != null)
            {
                PlayerRenderer player = new PlayerRenderer(Renderer, ProjectPane.Project.MembersById[_assetSubscriber.MemberId].Username);
                player.Position = _assetSubscriber.Position;
                player.Orientation = _assetSubscriber.Orientation;
                maPlayerRenderersByMemberId[_assetSubscriber.MemberId] = player;
            }
        }

        public override void OnMemberUnsubscribed(ushort _uiMemberId)
        {
            base.OnMemberUnsubscribed(_uiMemberId);

            if (_uiMemberId != ProjectPane.Client.MemberId && Renderer != null)
            {
                maPlayerRenderersByMemberId.Remove(_uiMemberId);
            }
        }

        public void SendCameraUpdate(float _fElapsedTime)
        {
            // Time keeps accumulating while offline, so the first check after reconnecting can
            // send at once.
            mfLastSentCameraTime += _fElapsedTime;
            if (ProjectPane.Client.IsConnected &&
                ProjectPane.HasReceivedProjectEntryList &&
                mfLastSentCameraTime >= sfCameraNetUpdateInterval)
            {
                // Only a moved or turned camera is sent, but the timer and last-sent pose reset
                // either way. Example: interval 0.1 and 0.04 per call checks on the third call
                // (0.12), then restarts at 0.
                if (Camera.Position != mvLastSentCameraPosition ||
                    Camera.Orientation != mqLastSentCameraOrientation)
                {
                    ProjectPane.Client.UpdateAssetCamera(AssetEntry.Id, Camera.Position,
                                                         Camera.Orientation);
                }

                mfLastSentCameraTime = 0f;
                mvLastSentCameraPosition = Camera.Position;
                mqLastSentCameraOrientation = Camera.Orientation;
            }
        }

        private void OnAssetCameraUpdated(ushort _uiMemberId, Vector3 _vPosition,
                                          Quaternion _qOrientation)
        {
            // Updates about this client's own camera are ignored, as are members without a
            // renderer.
            if (_uiMemberId != ProjectPane.Client.MemberId)
            {
                PlayerRenderer player;
                if (maPlayerRenderersByMemberId.TryGetValue(_uiMemberId, out player))
                {
                    player.Position = _vPosition;
                    player.Orientation = _qOrientation;
                }
            }
        }

        public void DrawPlayers()
        {
            // Shapes use the white pixel texture with the color set once for all players; labels
            // follow in a separate SpriteBatch pass so they draw over every shape.
            Renderer.SetTexture(Renderer.Game.WhitePixelTex);
            Renderer.SetColor(Color.White, 0.8f);
            foreach (PlayerRenderer player in maPlayerRenderersByMemberId.Values)
            {
                player.Draw();
            }

            Renderer.Game.SpriteBatch.Begin();
            foreach (PlayerRenderer player in maPlayerRenderersByMemberId.Values)
            {
                player.DrawText();
            }
            Renderer.Game.SpriteBatch.End();
        }
    }
}
