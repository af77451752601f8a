/*
 * Plain data record that pairs a member id with a position, an orientation and a start/end caret
 * pair; the one-argument constructor fills the rest with Vector3.Zero, Quaternion.Identity and a
 * caret range of 0 to 0.
 */
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using CraftStudio.Project;

namespace CraftStudio.Project
{
    class AssetSubscriber
    {
        public ushort MemberId;
        public Vector3 Position;
        public Quaternion Orientation;
        public int CaretStart;
        public int CaretEnd;

        public AssetSubscriber(ushort _uiMemberId)
            : this(_uiMemberId, Vector3.Zero, Quaternion.Identity, 0, 0)
        {
        }

        public AssetSubscriber(ushort _uiMemberId, Vector3 _vPosition, Quaternion _qOrientation, int _iCaretStart, int _iCaretEnd)
        {
            MemberId = _uiMemberId;
            Position = _vPosition;
            Orientation = _qOrientation;
            CaretStart = _iCaretStart;
            CaretEnd = _iCaretEnd;
        }
    }
}
