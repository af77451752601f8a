/*
 * Binds the shared transform gizmo to the scene editor's selected node, reading its Transform
 * component and writing through the SceneTab setters; scene nodes have no pivot offset or block
 * size.
 */
using System;
using Microsoft.Xna.Framework;
using CraftStudio.Project.Scene;

using NSS=CraftStudioCommon.ProjectData;

namespace CraftStudio.Render.Scene
{
	internal class SceneTransformGizmo : TransformGizmo
	{
		private SceneTab mSceneTab;

		public SceneTransformGizmo(EditableSceneRenderer _renderer, SceneTab _sceneTab) : base(_renderer.Renderer)
		{
			mSceneTab = _sceneTab;
		}

		public override Vector3 Position
		{
			get
			{
				return mSceneTab.SelectedSceneNode.Transform.Position;
			}
			set
			{
				mSceneTab.SetSelectedNodePosition(value);
			}
		}
		public override Quaternion Orientation
		{
			get
			{
				return mSceneTab.SelectedSceneNode.Transform.Orientation;
			}
			set
			{
				mSceneTab.SetSelectedNodeOrientation(value);
			}
		}
		/// <summary>
		/// Pivot offset and block size do not exist for scene nodes, so a drag in CenterOfRotation
		/// or Size mode would throw here.
		/// </summary>
		public override Vector3 PivotOffset
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}
		public override Vector3 Scale
		{
			get
			{
				return mSceneTab.SelectedSceneNode.Transform.Scale;
			}
			set
			{
				mSceneTab.SetSelectedNodeScale(value);
			}
		}
		public override CraftStudioCommon.IntVector3 BlockSize
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}
		public override CraftStudioCommon.TransformMode TransformMode
		{
			get
			{
				return mSceneTab.ActiveTransformMode;
			}
		}

		/// <summary>
		/// Builds the node's optional rotation times its position, then each ancestor's matrix from
		/// the scene renderer until ParentNodeId is ushort.MaxValue, and inverts it into a
		/// world-to-local matrix; _bApplyPivotOffset is not used here.
		/// </summary>
		public override Matrix ComputeDragMatrix(bool _bApplyLocalRotation, bool _bApplyPivotOffset)
		{
			NSS.Components.Transform transform = mSceneTab.SelectedSceneNode.Transform;

			Matrix mtx = (_bApplyLocalRotation ? Matrix.CreateFromQuaternion(transform.Orientation) : Matrix.Identity) *
						 Matrix.CreateTranslation(transform.Position);

			NSS.SceneNode node = mSceneTab.SelectedSceneNode;
			while(node.ParentNodeId != ushort.MaxValue)
			{
				node = node.NodeTree.NodesById[node.ParentNodeId];
				mtx = mtx * mSceneTab.SceneRenderer.ComputeNodeMatrix(node);
			}

			return Matrix.Invert(mtx);
		}
	}
}
