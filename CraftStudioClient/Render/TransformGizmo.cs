/*
 * Provides the axis gizmo shared by the model and scene editors: it draws three coloured handles
 * whose shape depends on the transform mode, finds which handle a ray hits, and turns mouse drags
 * along one axis into new values for the selected node. Subclasses supply the node's transform
 * through the abstract properties, plus a drag matrix that maps world space into the node's frame.
 * A drag runs as StartDrag, then UpdateDrag for each mouse move, then StopDrag. StartDrag reads
 * HoveredAxis, which callers set beforehand, and stores the plane, matrix and start offsets that
 * UpdateDrag reuses.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CraftStudio.Render.Primitives;
using CraftStudio.Project;
using NSS=CraftStudioCommon.ProjectData;

namespace CraftStudio.Render
{
	internal abstract class TransformGizmo
	{

		/// <summary>
		/// Builds every handle primitive once and Draw and RayIntersectsHandle reuse them;
		/// mHandleAxis starts as a unit box that Draw resizes for each axis shaft.
		/// </summary>
		public TransformGizmo(Renderer _renderer)
		{
			mRenderer = _renderer;

			mHandleAxis = new Box(Vector3.One);
			mArrowHandle = new Pyramid(GizmoScale, 0.25f);
			mBoxHandle = new Box(new Vector3(GizmoScale));
			mSquareHandle = new Box(new Vector3(GizmoScale, mfHandleWidth, GizmoScale));
			mSphereHandle = new Sphere(8, 1.0f/12.0f);
			mDiscHandle = new Disc(1.0f, 0.875f, 32);
		}

		/// <summary>
		/// Begins a drag on HoveredAxis and returns false, leaving no drag active, when no axis is
		/// hovered or the ray misses the chosen plane.
		/// </summary>
		public bool StartDrag(Ray _ray)
		{
			miDraggedAxis = HoveredAxis;
			if(miDraggedAxis == -1)
				return false;

			Plane[] planes;

			// For rotation the drag plane is the one perpendicular to the dragged axis; for every
			// other mode there are two candidate planes that both contain the axis, and one is
			// chosen below.
			bool isPlane = (TransformMode == CraftStudioCommon.TransformMode.Orientation);

			switch(miDraggedAxis)
			{
				case 0:
					if(isPlane)
					{
						planes = new Plane[] { new Plane(new Vector3(1, 0, 0), 0) };
					}
					else
					{
						planes = new Plane[] { new Plane(new Vector3(0, 1, 0), 0),
											   new Plane(new Vector3(0, 0, 1), 0) };
					}
					break;
				case 1:
					if(isPlane)
					{
						planes = new Plane[] { new Plane(new Vector3(0, 1, 0), 0) };
					}
					else
					{
						planes = new Plane[] { new Plane(new Vector3(1, 0, 0), 0),
											   new Plane(new Vector3(0, 0, 1), 0) };
					}
					break;
				case 2:
					if(isPlane)
					{
						planes = new Plane[] { new Plane(new Vector3(0, 0, 1), 0) };
					}
					else
					{
						planes = new Plane[] { new Plane(new Vector3(1, 0, 0), 0),
											   new Plane(new Vector3(0, 1, 0), 0) };
					}
					break;
				default:
					throw new NotSupportedException();
			}

			// Picks which parts of the node's own transform the drag frame includes: Position sets
			// neither, so it moves along the parent's axes, and Orientation sets only the first
			// argument, which the subclasses use for the node's rotation.
			bool applyLocalPosition = false;
			bool applyLocalOrientation = false;

			switch(TransformMode)
			{
				case CraftStudioCommon.TransformMode.Size:
				case CraftStudioCommon.TransformMode.CenterOfRotation:
				case CraftStudioCommon.TransformMode.Scale:
					applyLocalPosition = true;
					applyLocalOrientation = true;
					break;
				case CraftStudioCommon.TransformMode.Orientation:
					applyLocalPosition = true;
					break;
			}

			mDragMatrix = ComputeDragMatrix(applyLocalPosition, applyLocalOrientation);

			// Keeps the candidate whose normal is most parallel to the view ray, the plane seen
			// most face-on, so the hit point stays stable; a local ray along (0, 0.2, 0.98) on
			// axis 0 picks the Z plane. If every dot product is zero, mDragPlane keeps its
			// previous value.
			float bestProjection = 0;
			int bestPlaneIndex = 0;
			Vector3 localeRayDirection = Vector3.TransformNormal(_ray.Direction, mDragMatrix);

			for(int i = 0 ; i < planes.Length ; ++i)
			{
				float projection = Math.Abs(planes[i].DotNormal(localeRayDirection));

				if(projection > bestProjection)
				{
					bestProjection = projection;
					bestPlaneIndex = i;
					mDragPlane = planes[i];
				}
			}

			{
				Vector3 vProjected;
				float fDistance;

				// Stores the offset between the current value and the grabbed point, so UpdateDrag
				// adds the new projection to it and the value does not jump to the cursor.
				if(ProjectMouseToPlane(_ray, mDragPlane, out vProjected, out fDistance))
				{
					switch(TransformMode)
					{
						case CraftStudioCommon.TransformMode.Position:
							mvDragStartProjected = Position - vProjected;
							break;
						case CraftStudioCommon.TransformMode.CenterOfRotation:
							mvDragStartProjected = PivotOffset - vProjected;
							break;
						case CraftStudioCommon.TransformMode.Scale:
							mvDragStartProjected = Scale - vProjected;
							break;
						// Rotation instead records the starting orientation and the angle of the
						// grabbed point within the plane, taken with Atan2 on the two coordinates
						// that span it.
						case CraftStudioCommon.TransformMode.Orientation:
							mDragStartOrientation = Orientation;
							mfAngleDragStart = 0.0f;

							switch(miDraggedAxis)
							{
								case 0:
									mfAngleDragStart = (float)Math.Atan2(vProjected.Y, vProjected.Z);
									break;
								case 1:
									mfAngleDragStart = (float)Math.Atan2(vProjected.Z, vProjected.X);
									break;
								case 2:
									mfAngleDragStart = (float)Math.Atan2(vProjected.X, vProjected.Y);
									break;
							}
							break;
						case CraftStudioCommon.TransformMode.Size:
							// Size is kept in blocks of 1/16 unit, so BlockSize is divided by 16
							// to work in the same units as the projection.
							mvDragStartProjected = BlockSize.ToVector3() / 16 - vProjected;
							break;
					}

					return true;
				}
				else
				{
					miDraggedAxis = -1;
					return false;
				}
			}
		}

		/// <summary>
		/// Only clears the dragged axis; the stored plane and offsets are overwritten by the next
		/// StartDrag.
		/// </summary>
		public void StopDrag()
		{
			miDraggedAxis = -1;
		}

		/// <summary>
		/// Re-projects the ray onto the plane and with the drag matrix fixed in StartDrag, so it
		/// should only run while IsDragging; if the ray misses the plane nothing changes. Only the
		/// dragged axis component is replaced, and the result is written through the property
		/// setter.
		/// </summary>
		public void UpdateDrag(Ray _ray, bool _bClamp)
		{
			Vector3 vProjected;
			float fDistance;

			if(ProjectMouseToPlane(_ray, mDragPlane, out vProjected, out fDistance))
			{
				switch(TransformMode)
				{
					case CraftStudioCommon.TransformMode.Position:
					{
						Vector3 position = Position;

						switch(miDraggedAxis)
						{
							case 0:
								// Without _bClamp the position snaps to 1/16 unit by truncating
								// toward zero: 0.30 gives 4.8, then 4, then 0.25, and -0.30 gives
								// -0.25; with _bClamp the raw value is used.
								if(!_bClamp)
								{
									position.X = (int)((mvDragStartProjected.X + vProjected.X)*16)/16.0f;
								}
								else
								{
									position.X = mvDragStartProjected.X + vProjected.X;
								}

								break;
							case 1:
								if(!_bClamp)
								{
									position.Y = (int)((mvDragStartProjected.Y + vProjected.Y)*16)/16.0f;
								}
								else
								{
									position.Y = mvDragStartProjected.Y + vProjected.Y;
								}
							
								
								break;
							case 2:
								if(!_bClamp)
								{
									position.Z = (int)((mvDragStartProjected.Z + vProjected.Z)*16)/16.0f;
								}
								else
								{
									position.Z = mvDragStartProjected.Z + vProjected.Z;
								}
								break;
						}

						Position = position;
						break;
					}
					case CraftStudioCommon.TransformMode.CenterOfRotation:
					{
						Vector3 offset = PivotOffset;

						switch(miDraggedAxis)
						{
							case 0:
								// The pivot offset always snaps to 1/16 unit this way, whatever
								// _bClamp is.
								offset.X = (int)((mvDragStartProjected.X + vProjected.X)*16)/16.0f;
								break;
							case 1:
								offset.Y = (int)((mvDragStartProjected.Y + vProjected.Y)*16)/16.0f;
								break;
							case 2:
								offset.Z = (int)((mvDragStartProjected.Z + vProjected.Z)*16)/16.0f;
								break;
						}

						PivotOffset = offset;
						break;
					}
					case CraftStudioCommon.TransformMode.Scale:
					{
						Vector3 scale = Scale;

						switch(miDraggedAxis)
						{
							case 0:
								scale.X = mvDragStartProjected.X + vProjected.X;

								// With _bClamp the other two components scale by the same ratio to
								// keep proportions: from (2,1,1), dragging X to 3 gives a ratio of
								// 1.5 and so (3,1.5,1.5). A current X of zero makes that ratio
								// infinite or NaN.
								if(_bClamp)
								{
									scale.Y *= (scale.X / Scale.X);
									scale.Z *= (scale.X / Scale.X);
								}
								break;
							case 1:
								scale.Y = mvDragStartProjected.Y + vProjected.Y;

								if(_bClamp)
								{
									scale.X *= (scale.Y / Scale.Y);
									scale.Z *= (scale.Y / Scale.Y);
								}
								break;
							case 2:
								scale.Z = mvDragStartProjected.Z + vProjected.Z;
							
								if(_bClamp)
								{
									scale.X *= (scale.Z / Scale.Z);
									scale.Y *= (scale.Z / Scale.Z);
								}
								break;
						}

						Scale = scale;
						break;
					}
					case CraftStudioCommon.TransformMode.Orientation:
					{
						// Axis 0 becomes pitch (about X), axis 1 yaw (about Y) and axis 2 roll
						// (about Z). The delta is combined with the orientation saved at drag
						// start, not the current one, so moves do not accumulate.
						Quaternion delta = Quaternion.Identity;

						switch(miDraggedAxis)
						{
							case 0:
							{
								// The angle is the start angle minus the current one; with _bClamp
								// it rounds to the nearest multiple of PI/12 (15 degrees), so 0.30
								// rad is 1.146 steps, rounded to 1, about 0.2618 rad.
								float angle = mfAngleDragStart - (float)Math.Atan2(vProjected.Y, vProjected.Z);

								if(_bClamp)
								{
									angle = (float)(Math.Round(angle/(Math.PI/12.0), 0) * (Math.PI/12.0));
								}

								delta = Quaternion.CreateFromYawPitchRoll(0, angle, 0);
								break;
							}
							case 1:
							{
								float angle = mfAngleDragStart - (float)Math.Atan2(vProjected.Z, vProjected.X);

								if(_bClamp)
								{
									angle = (float)(Math.Round(angle/(Math.PI/12.0), 0) * (Math.PI/12.0));
								}

								delta = Quaternion.CreateFromYawPitchRoll(angle, 0, 0);
								break;
							}
							case 2:
							{
								float angle = mfAngleDragStart - (float)Math.Atan2(vProjected.X, vProjected.Y);

								if(_bClamp)
								{
									angle = (float)(Math.Round(angle/(Math.PI/12.0), 0) * (Math.PI/12.0));
								}

								delta = Quaternion.CreateFromYawPitchRoll(0, 0, angle);
								break;
							}
						}

						Orientation = mDragStartOrientation * delta;
						break;
					}
					case CraftStudioCommon.TransformMode.Size:
					{
						CraftStudioCommon.IntVector3 size = BlockSize;
						switch(miDraggedAxis)
						{
							case 0:
								// Converts back to a block count, so 0.5 units becomes 8 blocks;
								// negative results clamp to 0 and fractions are truncated by the
								// cast.
								size.X = (ushort)Math.Max(0, (mvDragStartProjected.X + vProjected.X)*16);
								break;
							case 1:
								size.Y = (ushort)Math.Max(0, (mvDragStartProjected.Y + vProjected.Y)*16);
								break;
							case 2:
								size.Z = (ushort)Math.Max(0, (mvDragStartProjected.Z + vProjected.Z)*16);
								break;
						}
						BlockSize = size;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Moves the world ray into drag space with mDragMatrix and intersects it with the plane
		/// there. The transformed direction may not be unit length, but the point is rebuilt from
		/// that same direction and distance, so it stays exact. With no hit it returns false with a
		/// zero point and float.MaxValue distance.
		/// </summary>
		bool ProjectMouseToPlane(Ray _ray, Plane _plane, out Vector3 _vProjected, out float _fDistance)
		{
			//transform the ray to the items' local matrix
			Ray ray = new Ray(Vector3.Transform(_ray.Position, mDragMatrix),
							  Vector3.TransformNormal(_ray.Direction, mDragMatrix));

			_vProjected = Vector3.Zero;
			_fDistance = float.MaxValue;

			float? distance;
			ray.Intersects(ref _plane, out distance);

			if(distance.HasValue)
			{
				_vProjected = ray.Position + ray.Direction * distance.Value;
				_fDistance = distance.Value;
				return true;
			}
			return false;
		}

		const float mfHandleWidth = 1.0f/32.0f;
		const float mfHandleLength = 1.0f;
		/// <summary>
		/// GizmoScale sets the size of the arrow, scale and size handles.
		/// </summary>
		public const float GizmoScale = 1.0f/8.0f;

		/// <summary>
		/// Chooses the handle primitive for the current mode and a matrix that treats the
		/// primitive's +Y as its axis: -90 degrees about Z sends +Y to +X for axis 0, +90 degrees
		/// about X sends +Y to +Z for axis 2, and axis 1 needs no rotation. An axis outside 0-2
		/// keeps the identity matrix.
		/// </summary>
		void GetHandleForAxis(int _iAxis, out Primitive _primitive, out Matrix _handleAxisMatrix)
		{
			// Every handle but the rotation disc is then moved one unit out to the tip of its
			// shaft; the disc stays centred on the gizmo origin.
			bool rotatedHandle = true;
			_handleAxisMatrix = Matrix.Identity;

			switch(TransformMode)
			{
				case CraftStudioCommon.TransformMode.Position:
					_primitive = mArrowHandle;
					break;
				case CraftStudioCommon.TransformMode.Scale:
					_primitive = mBoxHandle;
					break;
				case CraftStudioCommon.TransformMode.Size:
					_primitive = mSquareHandle;
					break;
				case CraftStudioCommon.TransformMode.CenterOfRotation:
					_primitive = mSphereHandle;
					break;
				case CraftStudioCommon.TransformMode.Orientation:
					rotatedHandle = false;
					_primitive = mDiscHandle;
					break;
				default:
					throw new NotSupportedException();
			}
			
			switch(_iAxis)
			{
				case 0:
					_handleAxisMatrix = Matrix.CreateRotationZ(-MathHelper.PiOver2) *
										(rotatedHandle ? Matrix.CreateTranslation(1, 0, 0) : Matrix.Identity) *
										_handleAxisMatrix;
					break;
				case 1:
					_handleAxisMatrix = (rotatedHandle ? Matrix.CreateTranslation(0, 1, 0) : Matrix.Identity) * _handleAxisMatrix;
					break;
				case 2:
					_handleAxisMatrix = Matrix.CreateRotationX(MathHelper.PiOver2) *
										(rotatedHandle ? Matrix.CreateTranslation(0, 0, 1) : Matrix.Identity) *
										_handleAxisMatrix;
					break;
			}
		}

		/// <summary>
		/// Returns the axis index 0-2 of the nearest handle the ray hits, or -1 for none, in the
		/// numbering HoveredAxis uses. Each handle is tested in its own space by passing the ray
		/// through the inverse of its placement times _matrix; only handles are tested, not the
		/// shafts Draw adds.
		/// </summary>
		public int RayIntersectsHandle(Ray _ray, Matrix _matrix)
		{
			float fNearest = float.MaxValue;
			int iNearestAxis = -1;

			for(int i = 0 ; i < 3 ; ++i)
			{
				Primitive primitive;
				Matrix handleAxisMatrix;
				GetHandleForAxis(i, out primitive, out handleAxisMatrix);

				Matrix finalMatrix = Matrix.Invert(handleAxisMatrix * _matrix);

				Ray ray = new Ray(Vector3.Transform(_ray.Position, finalMatrix), Vector3.TransformNormal(_ray.Direction, finalMatrix));

				float fDistance;

				if(Renderable.RayIntersectsPrimitive(ref ray, primitive, out fDistance))
				{
					if(fDistance < fNearest)
					{
						fNearest = fDistance;
						iNearestAxis = i;
					}
				}
			}

			return iNearestAxis;
		}

		/// <summary>
		/// Draws the three axes twice: first with depth testing off at half alpha, so parts behind
		/// scene geometry still show faintly, then with normal depth testing at full alpha. The
		/// hovered axis uses a lighter colour.
		/// </summary>
		public void Draw(Matrix _gizmoMatrix)
		{
			float maxAlpha = 0.5f;

			mRenderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;

			for(int pass = 0 ; pass < 2 ; ++pass)
			{
				if(pass == 1)
				{
					maxAlpha = 1.0f;
					mRenderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				}

				Primitive primitive;
				Matrix axisMatrix;

				GetHandleForAxis(0, out primitive, out axisMatrix);

				Color color = HoveredAxis == 0 ?
					new Color(255, 64, 64) :
					new Color(192, 0, 0);

				mRenderer.SetColor(color, maxAlpha);

				// mHandleAxis is shared, so it is reshaped to a 1-long shaft before each axis is
				// drawn; the 0.5 shift makes the centred box span 0 to 1 along the axis.
				mHandleAxis.Setup(new Vector3(1, mfHandleWidth, mfHandleWidth));

				mRenderer.PushWorldMatrix(Matrix.CreateTranslation(0.5f, 0, 0) * _gizmoMatrix);
				mRenderer.ApplyEffect();

				mRenderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
									mHandleAxis.Vertices, 0, mHandleAxis.Vertices.Length, mHandleAxis.Indices, 0, mHandleAxis.Indices.Length/3);

				mRenderer.PopWorldMatrix();

				mRenderer.PushWorldMatrix(axisMatrix * _gizmoMatrix);
				mRenderer.ApplyEffect();

				mRenderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
									primitive.Vertices, 0, primitive.Vertices.Length, primitive.Indices, 0, primitive.Indices.Length/3);

				GetHandleForAxis(1, out primitive, out axisMatrix);

				color = HoveredAxis == 1 ?
					new Color(64, 255, 0) :
					new Color(0, 192, 0);

				mRenderer.SetColor(color, maxAlpha);

				mHandleAxis.Setup(new Vector3(mfHandleWidth, 1, mfHandleWidth));

				// This pops the previous axis's handle matrix, so each PushWorldMatrix still has
				// its PopWorldMatrix even though the next axis is set up first.
				mRenderer.PopWorldMatrix();

				mRenderer.PushWorldMatrix(Matrix.CreateTranslation(0, 0.5f, 0) * _gizmoMatrix);
				mRenderer.ApplyEffect();

				mRenderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
									mHandleAxis.Vertices, 0, mHandleAxis.Vertices.Length, mHandleAxis.Indices, 0, mHandleAxis.Indices.Length/3);

				mRenderer.PopWorldMatrix();

				mRenderer.PushWorldMatrix(axisMatrix * _gizmoMatrix);
				mRenderer.ApplyEffect();

				mRenderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
									primitive.Vertices, 0, primitive.Vertices.Length, primitive.Indices, 0, primitive.Indices.Length/3);

				GetHandleForAxis(2, out primitive, out axisMatrix);

				color = HoveredAxis == 2 ?
					new Color(64, 64, 255) :
					new Color(0, 0, 192);

				mRenderer.SetColor(color, maxAlpha);

				mHandleAxis.Setup(new Vector3(mfHandleWidth, mfHandleWidth, 1));

				mRenderer.PopWorldMatrix();

				mRenderer.PushWorldMatrix(Matrix.CreateTranslation(0, 0, 0.5f) * _gizmoMatrix);
				mRenderer.ApplyEffect();

				mRenderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
									mHandleAxis.Vertices, 0, mHandleAxis.Vertices.Length, mHandleAxis.Indices, 0, mHandleAxis.Indices.Length/3);

				mRenderer.PopWorldMatrix();

				mRenderer.PushWorldMatrix(axisMatrix * _gizmoMatrix);
				mRenderer.ApplyEffect();

				mRenderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
									primitive.Vertices, 0, primitive.Vertices.Length, primitive.Indices, 0, primitive.Indices.Length/3);

				mRenderer.PopWorldMatrix();
			}
		}

		/// <summary>
		/// Subclasses map these onto the selected node; StartDrag and UpdateDrag read and write
		/// only the ones the current TransformMode uses.
		/// </summary>
		public abstract Vector3 Position { get; set; }
		public abstract Quaternion Orientation { get; set; }
		public abstract Vector3 PivotOffset { get; set; }
		public abstract Vector3 Scale { get; set; }
		public abstract CraftStudioCommon.IntVector3 BlockSize { get; set; }
		public abstract CraftStudioCommon.TransformMode TransformMode { get; }

		public abstract Matrix ComputeDragMatrix(bool _bApplyLocalRotation, bool _bApplyPivotOffset);

		private Renderer mRenderer;

		private Box mHandleAxis;
		private Primitive mArrowHandle;
		private Primitive mBoxHandle;
		private Primitive mSquareHandle;
		private Primitive mSphereHandle;
		private Primitive mDiscHandle;

		/// <summary>
		/// Drag state written by StartDrag and read by UpdateDrag: the world-to-drag-space matrix,
		/// the chosen plane, the start offset, and for rotation the start angle and orientation.
		/// </summary>
		private Matrix mDragMatrix;
		private Plane mDragPlane;
		private Vector3 mvDragStartProjected;
		private float mfAngleDragStart;
		private Quaternion mDragStartOrientation;

		/// <summary>
		/// -1 means no handle is hovered; otherwise 0, 1 or 2 for the X, Y and Z handles.
		/// </summary>
		public int HoveredAxis = -1;
		/// <summary>
		/// -1 when no drag is active; IsDragging is derived from it.
		/// </summary>
		private int miDraggedAxis = -1;
		public bool IsDragging
		{
			get
			{
				return miDraggedAxis != -1;
			}
		}
	}
}
