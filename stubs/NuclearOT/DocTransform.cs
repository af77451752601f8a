// Replacement of NuclearOT: character-wise operational transform of a text shared by several members.
using System.Collections.Generic;
using System.Text;
using Lidgren.Network;

namespace NuclearOT
{
    public enum DocOpType : byte
    {
        Insert,
        Delete
    }

    /// One character inserted or deleted at a position, by a member (site)
    public struct DocOp
    {
        public DocOpType Type;
        public ushort Site;
        public int Position;
        public char Char;

        public DocOp(DocOpType _type, ushort _uiSite, int _iPosition, char _char)
        {
            Type = _type;
            Site = _uiSite;
            Position = _iPosition;
            Char = _char;
        }
    }

    /// A sequence of ops made on the document state ParentStateIndex; each op applies to the text left by the ones before it
    public class DocTransform
    {
        public int ParentStateIndex;
        List<DocOp> mlOps = new List<DocOp>();

        public DocTransform(int _iParentStateIndex)
        {
            ParentStateIndex = _iParentStateIndex;
        }

        public int OpCount { get { return mlOps.Count; } }

        public void Append(List<DocOp> _lOps)
        {
            mlOps.AddRange(_lOps);
        }

        public static List<DocOp> Insert(ushort _uiSite, int _iPosition, string _strText)
        {
            List<DocOp> lOps = new List<DocOp>();
            for (int i = 0; i < _strText.Length; i++)
            {
                lOps.Add(new DocOp(DocOpType.Insert, _uiSite, _iPosition + i, _strText[i]));
            }
            return lOps;
        }

        public static List<DocOp> Delete(ushort _uiSite, int _iPosition, int _iCount)
        {
            List<DocOp> lOps = new List<DocOp>();
            for (int i = 0; i < _iCount; i++)
            {
                lOps.Add(new DocOp(DocOpType.Delete, _uiSite, _iPosition, '\0'));
            }
            return lOps;
        }

        public string Apply(string _strDocument)
        {
            StringBuilder builder = new StringBuilder(_strDocument);
            foreach (DocOp op in mlOps)
            {
                if (op.Type == DocOpType.Insert)
                    builder.Insert(op.Position, op.Char);
                else
                    builder.Remove(op.Position, 1);
            }
            return builder.ToString();
        }

        /// Rebases this transform onto the state left by _other, a transform made concurrently on the same state,
        /// and _other onto the state left by this one
        public void Transform(DocTransform _other)
        {
            List<DocOp> lOtherOps = new List<DocOp>();
            foreach (DocOp otherOp in _other.mlOps)
            {
                DocOp? applied = otherOp;
                List<DocOp> lOps = new List<DocOp>();
                foreach (DocOp op in mlOps)
                {
                    if (applied == null)
                    {
                        lOps.Add(op);
                        continue;
                    }

                    DocOp? transformedOp;
                    TransformPair(op, applied.Value, out transformedOp, out applied);
                    if (transformedOp != null)
                        lOps.Add(transformedOp.Value);
                }
                mlOps = lOps;
                if (applied != null)
                    lOtherOps.Add(applied.Value);
            }
            _other.mlOps = lOtherOps;
            ParentStateIndex = _other.ParentStateIndex + 1;
        }

        /// Gives _a as applied after _b, and _b as applied after _a (null when the op vanishes)
        static void TransformPair(DocOp _a, DocOp _b, out DocOp? _aAfterB, out DocOp? _bAfterA)
        {
            DocOp a = _a;
            DocOp b = _b;

            if (_a.Type == DocOpType.Insert && _b.Type == DocOpType.Insert)
            {
                if (_a.Position < _b.Position || (_a.Position == _b.Position && _a.Site < _b.Site))
                    b.Position++;
                else
                    a.Position++;
            }
            else if (_a.Type == DocOpType.Insert)
            {
                if (_a.Position <= _b.Position)
                    b.Position++;
                else
                    a.Position--;
            }
            else if (_b.Type == DocOpType.Insert)
            {
                if (_b.Position <= _a.Position)
                    a.Position++;
                else
                    b.Position--;
            }
            else
            {
                if (_a.Position == _b.Position)
                {
                    _aAfterB = null;
                    _bAfterA = null;
                    return;
                }

                if (_a.Position < _b.Position)
                    b.Position--;
                else
                    a.Position--;
            }

            _aAfterB = a;
            _bAfterA = b;
        }

        /// Moves a selection through the ops; an insert right at a bound pushes it only when made by the caret's own member
        public void TransformCaret(ref int _iSelectionStart, ref int _iSelectionEnd, ushort _uiCaretSite)
        {
            foreach (DocOp op in mlOps)
            {
                _iSelectionStart = TransformOffset(_iSelectionStart, op, _uiCaretSite);
                _iSelectionEnd = TransformOffset(_iSelectionEnd, op, _uiCaretSite);
            }
        }

        static int TransformOffset(int _iOffset, DocOp _op, ushort _uiCaretSite)
        {
            if (_op.Type == DocOpType.Insert)
                return (_op.Position < _iOffset || (_op.Position == _iOffset && _op.Site == _uiCaretSite)) ? _iOffset + 1 : _iOffset;

            return _op.Position < _iOffset ? _iOffset - 1 : _iOffset;
        }

        public void Serialize(NetBuffer _msg)
        {
            _msg.Write(ParentStateIndex);
            _msg.Write(mlOps.Count);
            foreach (DocOp op in mlOps)
            {
                _msg.Write((byte)op.Type);
                _msg.Write(op.Site);
                _msg.Write(op.Position);
                _msg.Write((ushort)op.Char);
            }
        }

        public static DocTransform Deserialize(NetBuffer _msg)
        {
            DocTransform transform = new DocTransform(_msg.ReadInt32());
            int iOpCount = _msg.ReadInt32();
            for (int i = 0; i < iOpCount; i++)
            {
                transform.mlOps.Add(new DocOp((DocOpType)_msg.ReadByte(), _msg.ReadUInt16(), _msg.ReadInt32(), (char)_msg.ReadUInt16()));
            }
            return transform;
        }
    }
}
