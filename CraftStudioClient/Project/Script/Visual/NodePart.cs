/*
 * Provides a slot inside a visual-script node widget that can hold another node widget, called the
 * node piece. When the slot is empty, the subclass computes the size. When it is filled, the size
 * follows the piece plus fixed borders, and layout, hit testing and updates are passed on to the
 * piece. An empty slot that accepts pieces draws a faint marker. FindAttachableNodePart walks
 * nested pieces to find the empty accepting slot under a point.
 */
using System;
using System.Linq;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using NuclearWinter;

namespace CraftStudio.Project.Script.Visual
{
  abstract class NodePart : Widget
  {
    /// <summary>
    /// The negative horizontal border makes a filled part narrower than its piece: a piece 100 wide
    /// gives ContentWidth 100 + (-5)*2 = 90, while a piece 20 high gives ContentHeight 20 + 3*2 =
    /// 26.
    /// </summary>
    public const int EnclosedHorizontalBorderSize = -5;
    public const int EnclosedVerticalBorderSize = 3;

    public VisualScriptEditor Editor { get; private set; }
    public BaseNodeWidget ParentNodeWidget { get; private set; }
    public byte HoleIndex;

    /// <summary>
    /// Gets or sets the node piece that currently fills the available space.
    /// </summary>
    public BaseNodeWidget NodePieceWidget { get; protected set; }
    public virtual Boolean AcceptsNodePiece { get { return false; } }

    public NodePart(VisualScriptEditor _editor, byte _uiHoleIndex) : base(_editor.Screen)
    {
      Editor = _editor;
      HoleIndex = _uiHoleIndex;
    }

    /// <summary>
    /// Can succeed only once; a second call throws InvalidOperationException. It sets both the
    /// logical parent node and the widget tree Parent.
    /// </summary>
    public virtual void SetParentNodeWidget(BaseNodeWidget _parent)
    {
      if (ParentNodeWidget != null)
        throw new InvalidOperationException();
      ParentNodeWidget = _parent;
      Parent = _parent;
    }

    /// <summary>
    /// The old piece is detached before the new one is attached, so a piece is never parented
    /// twice. Passing null empties the slot. Content size is recomputed either way.
    /// </summary>
    public virtual void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
    {
      if (NodePieceWidget != null)
      {
        NodePieceWidget.Parent = null;
        NodePieceWidget = null;
      }
      if (_nodeWidget != null)
      {
        NodePieceWidget = _nodeWidget;
        NodePieceWidget.Parent = this;
      }

      UpdateContentSize();
    }

    protected abstract void ComputeEmptyContentSize();

    public virtual void OnValueUpdated(object _value, bool _bUpdatedByMe) { }

    protected override void UpdateContentSize()
    {
      if (NodePieceWidget == null)
      {
        ComputeEmptyContentSize();
      }
      else
      {
        ContentWidth = NodePieceWidget.ContentWidth + EnclosedHorizontalBorderSize * 2;
        ContentHeight = NodePieceWidget.ContentHeight + EnclosedVerticalBorderSize * 2;
      }

      base.UpdateContentSize();
    }

    public override void DoLayout(Rectangle _rect)
    {
      base.DoLayout(_rect);

      if (NodePieceWidget != null)
      {
        // The piece starts 5 px left of the part and is centred vertically with the top border
        // added. For example, a LayoutRect 40 high with ContentHeight 30 gives y = Y + 3 + 5 = Y +
        // 8. The width passed is 0.
        Rectangle rectNodePiece = new Rectangle(LayoutRect.X + EnclosedHorizontalBorderSize, LayoutRect.Y + EnclosedVerticalBorderSize + (LayoutRect.Height - ContentHeight) / 2, 0, ContentHeight);
        NodePieceWidget.DoLayout(rectNodePiece);
      }
    }

    /// <summary>
    /// When the slot is filled, only the piece is tested and its result is returned even if null,
    /// so the part itself is never hit.
    /// </summary>
    public override Widget HitTest(Point _point)
    {
      if (NodePieceWidget != null)
        return NodePieceWidget.HitTest(_point);
      return base.HitTest(_point);
    }

    /// <summary>
    /// Returning false leaves mouse-down unhandled by the part.
    /// </summary>
    protected override bool OnMouseDown(Point _hitPoint, int _iButton)
    {
      return false;
    }

    public override void Update(float _fElapsedTime)
    {
      if (NodePieceWidget != null)
        NodePieceWidget.Update(_fElapsedTime);
      base.Update(_fElapsedTime);
    }

    public override void Draw()
    {
      DrawWithOffset(Point.Zero);
    }

    /// <summary>
    /// Draws only the empty-slot marker and never the piece. Inflate(5, 0) widens the rect by 5 on
    /// each side, undoing the negative border.
    /// </summary>
    public virtual void DrawWithOffset(Point _pOffset)
    {
      if (AcceptsNodePiece && NodePieceWidget == null)
      {
        Rectangle rect = LayoutRect;
        rect.Offset(_pOffset);
        rect.Inflate(-EnclosedHorizontalBorderSize, 0);
        Screen.DrawBox(Editor.AcceptsPieceMark, rect, 15, Color.Black * 0.1f);
      }
    }

    /// <summary>
    /// Returns null if this part takes no pieces. If a piece is present, the piece's parts are
    /// searched recursively and the first match wins. If the slot is empty, this part is returned
    /// only when the point lies inside LayoutRect.
    /// </summary>
    public NodePart FindAttachableNodePart(Point _point)
    {
      if (!AcceptsNodePiece)
        return null;

      if (NodePieceWidget != null)
      {
        foreach (NodePart part in NodePieceWidget.Parts)
        {
          NodePart partFound = part.FindAttachableNodePart(_point);
          if (partFound != null)
            return partFound;
        }
        return null;
      }
      else
      {
        Rectangle rect = LayoutRect;
        if (rect.Contains(_point))
          return this;

        if (!LayoutRect.Contains(_point))
          return null;

        return this;
      }
    }
  }
}
