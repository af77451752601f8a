/*
 * Binds the shared transform gizmo to the model editor's selected node: every property reads that
 * node and writes back through the ModelTab setters, and the drag matrix maps world space into the
 * node's frame so drags follow its axes.
 */
using Microsoft.Xna.Framework;
using CraftStudio.Project.Model;
using NSS=CraftStudioCommon.ProjectData;

namespace CraftStudio.Render.Model
{
	internal class ModelTransformGizmo : CraftStudio.Render.TransformGizmo
	{
		private ModelTab mModelTab;
		public ModelTransformGizmo(EditableModelRenderer _renderer, ModelTab _modelTab) : base(_renderer.Renderer)
		{
			mModelTab = _modelTab;
		}

		public override Vector3 Position
		{
			get
			{
				return mModelTab.SelectedModelNode.Position;
			}
			set
			{
				mModelTab.SetSelectedNodePosition(value);
			}
		}
		public override Quaternion Orientation
		{
			get
			{
				return mModelTab.SelectedModelNode.Orientation;
			}
			set
			{
				mModelTab.SetSelectedNodeOrientation(value);
			}
		}
		public override Vector3 PivotOffset
		{
			get
			{
				return mModelTab.SelectedModelNode.PivotOffset;
			}
			set
			{
				mModelTab.SetSelectedNodePivotOffset(value);
			}
		}
		public override Vector3 Scale
		{
			get
			{
				return mModelTab.SelectedModelNode.Scale;
			}
			set
			{
				mModelTab.SetSelectedNodeScale(value);
			}
		}
		public override CraftStudioCommon.IntVector3 BlockSize
		{
			get
			{
				return mModelTab.SelectedModelNode.Size;
			}
			set
			{
				mModelTab.SetSelectedNodeBlockSize(value);
			}
		}
		public override CraftStudioCommon.TransformMode TransformMode
		{
			get
			{
				return mModelTab.ActiveTransformMode;
			}
		}

		/// <summary>
		/// Builds the node's world matrix in row-vector order (pivot offset first, then its
		/// rotation, then its position, then each ancestor up to the root, where ParentNodeId is
		/// ushort.MaxValue) and inverts it into a world-to-local matrix. The flags drop the
		/// rotation or pivot terms, so with both false a drag uses the parent's axes.
		/// </summary>
		public override Matrix ComputeDragMatrix(bool _bApplyLocaleRotation, bool _bApplyPivotOffset)
		{
			Matrix mtx = Matrix.CreateTranslation(mModelTab.SelectedModelNode.Position);

			if(_bApplyLocaleRotation)
			{
				mtx = Matrix.CreateFromQuaternion(mModelTab.SelectedModelNode.Orientation) * mtx;
			}

			if(_bApplyPivotOffset)
			{
				mtx = Matrix.CreateTranslation(mModelTab.SelectedModelNode.PivotOffset) * mtx;
			}

			NSS.ModelNode node = mModelTab.SelectedModelNode;
			while(node.ParentNodeId != ushort.MaxValue)
			{
				node = node.NodeTree.NodesById[node.ParentNodeId];
				mtx = mtx * BaseModelRenderer.ComputeNodeMatrix(node);
			}

			return Matrix.Invert(mtx);
		}
	}
}
