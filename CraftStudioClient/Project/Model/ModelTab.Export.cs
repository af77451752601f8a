/*
 * Exports the model tab's content in three ways: the active animation as JSON keyframes, the model
 * texture as an image file, and the node tree as an OBJ mesh. It can also erase texels that lie
 * outside every face's UV area. Each export runs as a chain. A Prepare method checks that there is
 * something to export, that the member can edit assets and that the account is premium, then makes
 * the name file-safe with sNameRegex. A Windows method shows a shared static save dialog and, on
 * OK, remembers the folder and calls the Export method, which writes the file and reports to the
 * chat room. Text formats are built in a StringBuilder, and commas are placed by counting items so
 * that the last entry has none.
 */
using CraftStudio.i18n;
using CraftStudio.Render.Map.Blocks;
using CraftStudio.Render.Model;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Xna;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CraftStudio.Project.Model
{
	partial class ModelTab : RendererAssetTab
	{
		/// <summary>
		/// Writes the inside of one node's JSON object; the caller supplies the enclosing braces.
		/// Children are wrapped in braces here and handled by recursion. Indentation is four spaces
		/// plus two per depth level. The name line uses the incoming depth plus two spaces, and the
		/// other fields use depth+1, so at depth 0 both come out at six spaces.
		/// </summary>
		void ExportCSJSONModelCube( ModelNode _node, StringBuilder _strbCode, int _depth )
		{
			string strBaseIndent = "    ";

			for ( int i = 0; i < _depth; i++ )
			{
				strBaseIndent += "  ";
			}

			// Only double quotes are escaped in the name; other characters are written as they
			// are.
			_strbCode.Append( strBaseIndent + "  \"name\": \"" + _node.Name.Replace( "\"", "\\\"" ) + "\",\n" );

			_depth++;
			strBaseIndent = "    ";

			for ( int i = 0; i < _depth; i++ )
			{
				strBaseIndent += "  ";
			}
		
			// Position and pivot offset are divided by 0.0625, that is multiplied by 16, so a
			// stored 0.5 is written as 8. Size is written unconverted. InvariantCulture keeps '.'
			// as the decimal separator, which JSON requires.
			_strbCode.Append( strBaseIndent + "\"position\": [ " + ( _node.Position.X / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( _node.Position.Y / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( _node.Position.Z / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + " ],\n" );
			_strbCode.Append( strBaseIndent + "\"offsetFromPivot\": [ " + ( _node.PivotOffset.X / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( _node.PivotOffset.Y / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( _node.PivotOffset.Z / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + " ],\n" );
			_strbCode.Append( strBaseIndent + "\"size\": [ " + _node.Size.X.ToString( CultureInfo.InvariantCulture ) + ", " + _node.Size.Y.ToString( CultureInfo.InvariantCulture ) + ", " + _node.Size.Z.ToString( CultureInfo.InvariantCulture ) + " ],\n" );

			// The orientation quaternion is written as the Euler angles returned by ToEulerAngles,
			// in whatever unit that method uses.
			Vector3 eulerCurr = _node.Orientation.ToEulerAngles();
			_strbCode.Append( strBaseIndent + "\"rotation\": [ " + eulerCurr.X.ToString( CultureInfo.InvariantCulture ) + ", " + eulerCurr.Y.ToString( CultureInfo.InvariantCulture ) + ", " + eulerCurr.Z.ToString( CultureInfo.InvariantCulture ) + " ],\n" );

			// vertexCoords appears only when the node is stretched. Each corner of the size box is
			// multiplied component-wise by Scale. For example, size (4,2,2) with scale (2,1,1)
			// gives a first corner of (-4,1,-1).
			if ( _node.Scale != Vector3.One )
			{
				_strbCode.Append( strBaseIndent + "\"vertexCoords\": [\n" );

				// The corner order is the same as cubeA..cubeH in ExportOBJCube.
				Vector3[] points = new Vector3[ 8 ] {
					new Vector3( -0.5f * _node.Size.X, 0.5f * _node.Size.Y, -0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3(  0.5f * _node.Size.X, 0.5f * _node.Size.Y, -0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3(  0.5f * _node.Size.X,-0.5f * _node.Size.Y, -0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3( -0.5f * _node.Size.X, -0.5f * _node.Size.Y,-0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3(  0.5f * _node.Size.X, 0.5f * _node.Size.Y,  0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3( -0.5f * _node.Size.X, 0.5f * _node.Size.Y,  0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3( -0.5f * _node.Size.X, -0.5f * _node.Size.Y, 0.5f * _node.Size.Z ) * _node.Scale,
					new Vector3(  0.5f * _node.Size.X, -0.5f * _node.Size.Y, 0.5f * _node.Size.Z ) * _node.Scale,
				};
				
				int nbPoints = 0;
				foreach ( Vector3 point in points )
				{
					_strbCode.Append( strBaseIndent + "  [ " + point.X.ToString( CultureInfo.InvariantCulture ) + ", " + point.Y.ToString( CultureInfo.InvariantCulture ) + ", " + point.Z.ToString( CultureInfo.InvariantCulture ) + " ]" );
					// Every point except the eighth is followed by a comma.
					if ( nbPoints < points.Length - 1 )
					{
						_strbCode.Append( ",\n" );
					}
					else
					{
						_strbCode.Append( "\n" );
					}
					nbPoints++;
				}

				_strbCode.Append( strBaseIndent + "],\n" );
			}

			// texOffset is the first UV quad offset minus Size.Z on both axes. For example, offset
			// (10,6) with Size.Z 4 gives (6,2).
			_strbCode.Append( strBaseIndent + "\"texOffset\": [ " + ( _node.UVQuadOffsets[ 0 ].X - _node.Size.Z ).ToString( CultureInfo.InvariantCulture ) + ", " + ( _node.UVQuadOffsets[ 0 ].Y - _node.Size.Z ).ToString( CultureInfo.InvariantCulture ) + " ],\n" );
			
			// "children" is always written, even when empty. It is the last property, so it takes
			// no trailing comma.
			if ( _node.Children.Count > 0 )
			{
				_strbCode.Append( strBaseIndent + "\"children\": [\n" );

				int nbChildren = 0;
				foreach ( ModelNode child in _node.Children )
				{
					_strbCode.Append( strBaseIndent + "  {\n" );

					// _depth has already been raised by one, so the child gets the original depth
					// plus two, and its fields sit four spaces deeper.
					ExportCSJSONModelCube( child, _strbCode, _depth + 1 );

					nbChildren++;
					if ( nbChildren < _node.Children.Count )
					{
						_strbCode.Append( strBaseIndent + "  },\n" );
					}
					else
					{
						_strbCode.Append( strBaseIndent + "  }\n" );
					}
				}

				_strbCode.Append( strBaseIndent + "]\n" );
			}
			else
			{
				_strbCode.Append( strBaseIndent + "\"children\": []\n" );
			}

			_depth--;
			strBaseIndent = "    ";

			for ( int i = 0; i < _depth; i++ )
			{
				strBaseIndent += "  ";
			}
		}

		/// <summary>
		/// Returns without a message when no animation is active. Spectators get a chat notice and
		/// non-premium accounts get the premium popup, each stopping the export. Characters matched
		/// by sNameRegex in the entry name become underscores to form the suggested file name.
		/// </summary>
		void PrepareExportCSJSONModelAnimation()
		{
			if ( ActiveAnimation == null )
			{
				return;
			}

			if ( ProjectPane.Project.MembersById[ ProjectPane.Client.MemberId ].CanEditAssets == false )
			{
				mChatRoom.AppendToChat( "/export json animation: You cannot export animations as a spectator", NotebookTab.Screen.Style.DefaultTextColor * 0.5f );
				return;
			}

			if ( ProjectPane.Manager.Game.Authentication.IsPremium == false )
			{
				ProjectPane.Manager.PremiumPopup.Setup( Common.ExportPremiumAccountRequired );
				ProjectPane.Manager.PremiumPopup.Open();
				return;
			}

			string strEntryName = ProjectPane.Project.EntriesById[ ActiveAnimation.Id ].Name;
			string strSafeName = sNameRegex.Replace( strEntryName, "_" );

			PrepareExportCSJSONModelAnimationWindows( strSafeName );
		}

		void PrepareExportCSJSONModelAnimationWindows( string strFilename )
		{
			// The dialog is a shared static object. Setting InitialDirectory only after OK makes
			// the next animation export open in the last chosen folder; a cancel leaves it
			// unchanged.
			System.Windows.Forms.SaveFileDialog form = (System.Windows.Forms.SaveFileDialog)sCSJSONSaveModelAnimationDialog;

			form.FileName = strFilename;
			System.Windows.Forms.DialogResult d = form.ShowDialog();

			if ( d != System.Windows.Forms.DialogResult.OK )
			{
				return;
			}

			form.InitialDirectory = Path.GetDirectoryName( form.FileName );

			ExportCSJSONModelAnimation( form.FileName );
		}

		/// <summary>
		/// Builds the whole JSON document in memory, then writes it in one go. The caller must
		/// ensure ActiveAnimation is not null, because its Id is looked up straight away.
		/// </summary>
		void ExportCSJSONModelAnimation( string strFilename )
		{
			string strAnimationName = ProjectPane.Project.EntriesById[ ActiveAnimation.Id ].Name;

			StringBuilder strbCode = new StringBuilder( "{\n  \"title\": \"" );
			strbCode.Append( strAnimationName.Replace( "\"", "\\\"" ) );
			strbCode.Append( "\",\n  \"duration\": " );
			// Duration is doubled. Keyframe keys are doubled the same way in
			// ExportCSJSONModelNodeAnimation, so both share one time base; for example, 30 becomes
			// 60.
			strbCode.Append( ActiveAnimation.Duration * 2 );
			strbCode.Append( ",\n  \"holdLastKeyframe\": " );
			strbCode.Append( ActiveAnimation.HoldLastKeyframe ? "true" : "false" );
			strbCode.Append( ",\n  \"nodeAnimations\": {\n" );

			int nbNodeAnimations = 0;
			// One object per animated node, keyed by node name. The output order follows the
			// dictionary's enumeration order.
			foreach ( KeyValuePair< string, ModelNodeAnimation > pairNodeAnim in ActiveAnimation.NodeAnimationByNodeNames )
			{
				strbCode.Append( "    \"" );
				strbCode.Append( pairNodeAnim.Key.Replace( "\"", "\\\"" ) );
				strbCode.Append( "\": {\n" );

				ExportCSJSONModelNodeAnimation( pairNodeAnim.Value, strbCode );

				nbNodeAnimations++;
				// A comma follows every node object except the last. An empty dictionary yields
				// "nodeAnimations": {}.
				if ( nbNodeAnimations < ActiveAnimation.NodeAnimationByNodeNames.Count )
				{
					strbCode.Append( "    },\n" );
				}
				else
				{
					strbCode.Append( "    }\n" );
				}
			}
			strbCode.Append( "  }\n}" );

			// FileMode.Create overwrites any existing file. The chat message is sent only after
			// the writer has been disposed, so it is not reached if opening or writing throws.
			using ( FileStream file = File.Open( strFilename, FileMode.Create ) )
			{
				using ( StreamWriter writer = new StreamWriter( file ) )
				{
					writer.Write( strbCode );
				}
				mChatRoom.AppendToChat( string.Format( "/export json animation: Done, saved to {0}", strFilename ), NotebookTab.Screen.Style.DefaultTextColor * 0.5f );
			}
		}

		/// <summary>
		/// Writes five keyed objects for one node in a fixed order: position, offsetFromPivot,
		/// size, rotation and stretch. Each maps a doubled frame key, written as a string, to a
		/// three-number array. Every section is written even with no keyframes, which produces an
		/// empty object. The caller adds the closing brace.
		/// </summary>
		void ExportCSJSONModelNodeAnimation( ModelNodeAnimation _nodeAnim, StringBuilder _strbCode )
		{
			string strBaseIndent = "    ";

			// POSITION 
			_strbCode.Append( strBaseIndent + "  \"position\": {\n" );
			int nbPositionKeyFrames = 0;
			foreach ( KeyValuePair< ushort, ModelNodePositionKeyFrame > pairKeyFrame in _nodeAnim.PositionKeyFrames )
			{
				_strbCode.Append( strBaseIndent + "    \"" );
				// The ushort key is promoted to int before doubling, so the largest key, 65535,
				// becomes 131070 without wrapping.
				_strbCode.Append( pairKeyFrame.Key * 2 );
				// Position deltas use the same 0.0625 divisor as the base position in the node
				// export.
				_strbCode.Append( "\": [ " + ( pairKeyFrame.Value.Delta.X / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Y / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Z / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + " ]" );

				// The comma test compares the index with Count - 1, so the last keyframe gets a
				// bare newline.
				if ( nbPositionKeyFrames < _nodeAnim.PositionKeyFrames.Count - 1 )
				{
					_strbCode.Append( ",\n" );
				}
				else
				{
					_strbCode.Append( "\n" );
				}
				nbPositionKeyFrames++;
			}
			_strbCode.Append( strBaseIndent + "  },\n" );

			// PIVOT OFFSET
			_strbCode.Append( strBaseIndent + "  \"offsetFromPivot\": {\n" );
			int nbPivotOffsetKeyFrames = 0;
			foreach ( KeyValuePair< ushort, ModelNodePivotOffsetKeyFrame > pairKeyFrame in _nodeAnim.PivotOffsetKeyFrames )
			{
				_strbCode.Append( strBaseIndent + "    \"" );
				_strbCode.Append( pairKeyFrame.Key * 2 );
				// Pivot offset deltas are converted by 0.0625 in the same way as position deltas.
				_strbCode.Append( "\": [ " + ( pairKeyFrame.Value.Delta.X / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Y / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Z / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + " ]" );

				if ( nbPivotOffsetKeyFrames < _nodeAnim.PivotOffsetKeyFrames.Count - 1 )
				{
					_strbCode.Append( ",\n" );
				}
				else
				{
					_strbCode.Append( "\n" );
				}
				nbPivotOffsetKeyFrames++;
			}
			_strbCode.Append( strBaseIndent + "  },\n" );

			// SIZE
			_strbCode.Append( strBaseIndent + "  \"size\": {\n" );
			int nbBlockSizeKeyFrames = 0;
			foreach ( KeyValuePair< ushort, ModelNodeBlockSizeKeyFrame > pairKeyFrame in _nodeAnim.BlockSizeKeyFrames )
			{
				_strbCode.Append( strBaseIndent + "    \"" );
				_strbCode.Append( pairKeyFrame.Key * 2 );
				// Size deltas are also divided by 0.0625 before writing.
				_strbCode.Append( "\": [ " + ( pairKeyFrame.Value.Delta.X / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Y / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Z / 0.0625f ).ToString( CultureInfo.InvariantCulture ) + " ]" );

				if ( nbBlockSizeKeyFrames < _nodeAnim.BlockSizeKeyFrames.Count - 1 )
				{
					_strbCode.Append( ",\n" );
				}
				else
				{
					_strbCode.Append( "\n" );
				}
				nbBlockSizeKeyFrames++;
			}
			_strbCode.Append( strBaseIndent + "  },\n" );

			// ROTATION
			_strbCode.Append( strBaseIndent + "  \"rotation\": {\n" );
			int nbOrientationKeyFrames = 0;
			foreach ( KeyValuePair< ushort, ModelNodeOrientationKeyFrame > pairKeyFrame in _nodeAnim.OrientationKeyFrames )
			{
				// Each orientation delta is a quaternion and is written as Euler angles, like the
				// base rotation.
				Vector3 eulerDelta = pairKeyFrame.Value.Delta.ToEulerAngles();

				_strbCode.Append( strBaseIndent + "    \"" );

				_strbCode.Append( pairKeyFrame.Key * 2 );

				_strbCode.Append( "\": [ " + eulerDelta.X.ToString( CultureInfo.InvariantCulture ) + ", " + eulerDelta.Y.ToString( CultureInfo.InvariantCulture ) + ", " + eulerDelta.Z.ToString( CultureInfo.InvariantCulture ) + " ]" );
				
				if ( nbOrientationKeyFrames < _nodeAnim.OrientationKeyFrames.Count - 1 )
				{
					_strbCode.Append( ",\n" );
				}
				else
				{
					_strbCode.Append( "\n" );
				}
				nbOrientationKeyFrames++;
			}
			_strbCode.Append( strBaseIndent + "  },\n" );

			// STRETCH
			_strbCode.Append( strBaseIndent + "  \"stretch\": {\n" );
			int nbScaleKeyFrames = 0;
			foreach ( KeyValuePair< ushort, ModelNodeScaleKeyFrame > pairKeyFrame in _nodeAnim.ScaleKeyFrames )
			{
				_strbCode.Append( strBaseIndent + "    \"" );
				_strbCode.Append( pairKeyFrame.Key * 2 );
				// Stretch deltas are written unconverted.
				_strbCode.Append( "\": [ " + ( pairKeyFrame.Value.Delta.X ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Y ).ToString( CultureInfo.InvariantCulture ) + ", " + ( pairKeyFrame.Value.Delta.Z ).ToString( CultureInfo.InvariantCulture ) + " ]" );
		
				if ( nbScaleKeyFrames < _nodeAnim.ScaleKeyFrames.Count - 1 )
				{
					_strbCode.Append( ",\n" );
				}
				else
				{
					_strbCode.Append( "\n" );
				}
				nbScaleKeyFrames++;
			}
			// stretch is the last section, so its closing brace takes no comma.
			_strbCode.Append( strBaseIndent + "  }\n" );

		}

		/// <summary>
		/// Clears every non-transparent texel that lies outside all face UV rectangles. It sends
		/// one 1×1 transparent SetTexelRect call through the client per texel. Each texel is tested
		/// against every rectangle, so the work grows with texture area times six times the node
		/// count.
		/// </summary>
		void CleanUpTexture()
		{
			if ( Model == null )
			{
				return;
			}

			Rectangle[] uvRects = ComputeUVRects();

			for ( int y = 0 ; y < Model.Texture.Image.Height ; y++ )
			{
				for ( int x = 0 ; x < Model.Texture.Image.Width ; x++ )
				{
					var pixelColor = Model.Texture.Image.GetPixel( x, y );

					// Fully transparent texels are skipped, so they never produce a client call.
					if ( pixelColor.A != 0 )
					{
						bool outOfUVRect = true;

						foreach ( Rectangle uvRect in uvRects )
						{
							// Rectangle.Contains includes the left and top edges but excludes the
							// right and bottom ones.
							if ( uvRect.Contains( x, y ) )
							{
								outOfUVRect = false;
								break;
							}
						}

						if ( outOfUVRect )
						{
							ProjectPane.Client.SetTexelRect( Model.Id, new Rectangle( x, y, 1, 1 ), Color.Transparent );
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns six bounding rectangles per node, stored at slot nodeIndex*6 + face. Any slot
		/// left unfilled stays an empty rectangle at (0,0), whose Contains is always false.
		/// </summary>
		Rectangle[] ComputeUVRects()
		{
			Rectangle[] rects = new Rectangle[ Model.NodeTree.NodesById.Count * 6 ];

			int i = 0;
			foreach ( ModelNode node in Model.NodeTree.NodesById.Values )
			{
				for ( int j = 0 ; j < node.UVQuadOffsets.Length ; j++ )
				{
					// Each face's UV corner points come from the face index, its offset and the
					// node size. The quad's UV transform is then applied, so rotated or flipped
					// faces are covered correctly.
					Point[] points = ModelBlock.GetUVPoints( j, node.UVQuadOffsets[ j ], node.Size );
					Point[] transforms = BaseBlock.ApplyQuadUVTransform( points, node.UVQuadOffsets[ j ], node.UVQuadTransforms[ j ] );

					// The rectangle is the bounding box of the transformed points. For example, x
					// values from 4 to 8 give X 4 and Width 4, so Contains covers columns 4 to 7.
					Rectangle rect = new Rectangle( transforms.Min( ( p ) => p.X ), transforms.Min( ( p ) => p.Y  ),0, 0 );
					
					rect.Width = ( transforms.Max( ( p ) => p.X ) - rect.X );
					rect.Height = ( transforms.Max( ( p ) => p.Y ) - rect.Y );

					rects[ i * 6 + j] = rect;
				}
				i++;
			}

			return rects;
		}

		/// <summary>
		/// Runs the same checks as the animation export, but requires a loaded Model rather than an
		/// active animation. The asset's own name becomes the suggested file name.
		/// </summary>
		void PrepareExportTexture()
		{
			if ( Model == null )
			{
				return;
			}

			if ( ProjectPane.Project.MembersById[ ProjectPane.Client.MemberId ].CanEditAssets == false )
			{
				mChatRoom.AppendToChat( "/export texture: You cannot export textures as a spectator", NotebookTab.Screen.Style.DefaultTextColor * 0.5f );
				return;
			}

			if ( ProjectPane.Manager.Game.Authentication.IsPremium == false )
			{
				ProjectPane.Manager.PremiumPopup.Setup( Common.ExportPremiumAccountRequired );
				ProjectPane.Manager.PremiumPopup.Open();
				return;
			}

			string strSafeName = sNameRegex.Replace( AssetEntry.Name, "_" );

			PrepareExportTextureWindows( strSafeName );
		}

		void PrepareExportTextureWindows( string strFilename )
		{
			// The texture dialog is shared statically, like the other export dialogs. It remembers
			// its folder only after a confirmed save.
			SaveFileDialog form = (SaveFileDialog)sTextureSaveDialog;

			form.FileName = strFilename;
			DialogResult d = form.ShowDialog();

			if ( d != DialogResult.OK )
			{
				return;
			}

			form.InitialDirectory = Path.GetDirectoryName( form.FileName );

			ExportTexture( form.FileName );
		}

		void ExportTexture( string strFilename )
		{
			Model.Texture.Image.Save( strFilename );
			mChatRoom.AppendToChat( string.Format( "/export texture: Done, saved to {0}", strFilename ), NotebookTab.Screen.Style.DefaultTextColor * 0.5f );
		}

		/// <summary>
		/// Runs the same checks as the texture export before offering the OBJ save dialog.
		/// </summary>
		void PrepareExportOBJ()
		{
			if ( Model == null )
			{
				return;
			}

			if ( ProjectPane.Project.MembersById[ ProjectPane.Client.MemberId ].CanEditAssets == false )
			{
				mChatRoom.AppendToChat( "/export obj: You cannot export models as a spectator", NotebookTab.Screen.Style.DefaultTextColor * 0.5f );
				return;
			}

			if ( ProjectPane.Manager.Game.Authentication.IsPremium == false )
			{
				ProjectPane.Manager.PremiumPopup.Setup( Common.ExportPremiumAccountRequired );
				ProjectPane.Manager.PremiumPopup.Open();
				return;
			}

			string strSafeName = sNameRegex.Replace( AssetEntry.Name, "_" );

			PrepareExportOBJWindows( strSafeName );
		}

		void PrepareExportOBJWindows( string strFilename )
		{
			SaveFileDialog form = (SaveFileDialog)sOBJSaveDialog;
			
			form.FileName = strFilename;
			DialogResult d = form.ShowDialog();

			if ( d != DialogResult.OK )
			{
				return;
			}

			form.InitialDirectory = Path.GetDirectoryName( form.FileName );

			ExportOBJ( form.FileName );
		}

		/// <summary>
		/// Walks each root node with an identity parent matrix. The running block index is threaded
		/// through the recursion, so every block knows how many 24-vertex groups precede it in the
		/// file.
		/// </summary>
		void ExportOBJ( string strFilename )
		{
			StringBuilder strbCode = new StringBuilder();

			Matrix matCurr = Matrix.Identity;
			int iBlockIndex = 0;
			foreach ( ModelNode node in Model.NodeTree.RootNodes )
			{
				iBlockIndex = ExportOBJCube( node, strbCode, matCurr, iBlockIndex );
			}

			using ( FileStream file = File.Open( strFilename, FileMode.Create ) )
			{
				using ( StreamWriter writer = new StreamWriter( file ) )
				{
					writer.Write( strbCode );
				}

				mChatRoom.AppendToChat( string.Format( "/export obj: Done, saved to {0}", strFilename ), NotebookTab.Screen.Style.DefaultTextColor * 0.5f );
			}
		}

		int ExportOBJCube( ModelNode _block, StringBuilder _strbCode, Matrix _parentMatrix, int _iBlockIndex )
		{
			// matRot combines this node's transform with its parent's but leaves out its Scale.
			// Children inherit matRot, so a stretch affects only this block's own vertices,
			// through matWorld.
			Matrix matRot = BaseModelRenderer.ComputeNodeMatrix( _block ) * _parentMatrix;
			Matrix matWorld = Matrix.CreateScale( _block.Scale ) * matRot;

			// The node name is written as an OBJ comment line to mark where this block's data
			// starts.
			_strbCode.AppendFormat( "# {0}\n", _block.Name );

			// Corners are multiplied by 0.0625 before the world transform, the reverse of the JSON
			// export's division. A size of 16 therefore spans one unit.
			Vector3 cubeA = Vector3.Transform( new Vector3( -0.5f * _block.Size.X, 0.5f * _block.Size.Y, -0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeB = Vector3.Transform( new Vector3( 0.5f * _block.Size.X, 0.5f * _block.Size.Y, -0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeC = Vector3.Transform( new Vector3( 0.5f * _block.Size.X, -0.5f * _block.Size.Y, -0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeD = Vector3.Transform( new Vector3( -0.5f * _block.Size.X, -0.5f * _block.Size.Y, -0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeE = Vector3.Transform( new Vector3( 0.5f * _block.Size.X, 0.5f * _block.Size.Y, 0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeF = Vector3.Transform( new Vector3( -0.5f * _block.Size.X, 0.5f * _block.Size.Y, 0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeG = Vector3.Transform( new Vector3( -0.5f * _block.Size.X, -0.5f * _block.Size.Y, 0.5f * _block.Size.Z ) * 0.0625f, matWorld );
			Vector3 cubeH = Vector3.Transform( new Vector3( 0.5f * _block.Size.X, -0.5f * _block.Size.Y, 0.5f * _block.Size.Z ) * 0.0625f, matWorld );

			// Four positions are written per face, giving 24 per block. The face order +Z, -Z, +X,
			// -Y, -X, +Y must match the normal order below and the UV quad order, because the face
			// lines use one shared index.
			ExportOBJWriteQuadPositions( new Vector3[] { cubeE, cubeF, cubeG, cubeH }, _strbCode ); // +Z
			ExportOBJWriteQuadPositions( new Vector3[] { cubeA, cubeB, cubeC, cubeD }, _strbCode ); // -Z
			ExportOBJWriteQuadPositions( new Vector3[] { cubeB, cubeE, cubeH, cubeC }, _strbCode ); // +X
			ExportOBJWriteQuadPositions( new Vector3[] { cubeH, cubeG, cubeD, cubeC }, _strbCode ); // -Y
			ExportOBJWriteQuadPositions( new Vector3[] { cubeF, cubeA, cubeD, cubeG }, _strbCode ); // -X
			ExportOBJWriteQuadPositions( new Vector3[] { cubeB, cubeA, cubeF, cubeE }, _strbCode ); // +Y

			// TransformNormal ignores translation. The result is normalised because a scaled
			// matWorld changes the vector's length.
			Vector3 normalA = Vector3.Normalize( Vector3.TransformNormal( Vector3.UnitZ, matWorld ) );
			Vector3 normalB = Vector3.Normalize( Vector3.TransformNormal( -Vector3.UnitZ, matWorld ) );
			Vector3 normalC = Vector3.Normalize( Vector3.TransformNormal( Vector3.UnitX, matWorld ) );
			Vector3 normalD = Vector3.Normalize( Vector3.TransformNormal( -Vector3.UnitY, matWorld ) );
			Vector3 normalE = Vector3.Normalize( Vector3.TransformNormal( -Vector3.UnitX, matWorld ) );
			Vector3 normalF = Vector3.Normalize( Vector3.TransformNormal( Vector3.UnitY, matWorld ) );

			// The face lines use the same index for position, UV and normal, so each helper must
			// write the same number of entries per quad as the position writer.
			ExportOBJWriteQuadNormal( normalA, _strbCode );
			ExportOBJWriteQuadNormal( normalB, _strbCode );
			ExportOBJWriteQuadNormal( normalC, _strbCode );
			ExportOBJWriteQuadNormal( normalD, _strbCode );
			ExportOBJWriteQuadNormal( normalE, _strbCode );
			ExportOBJWriteQuadNormal( normalF, _strbCode );

			// UV pixel coordinates are divided by the texture size to give the 0–1 range OBJ uses.
			// For example, pixel 16 in a 64-wide texture becomes 0.25.
			Vector2 textureSize = new Vector2( Texture.Width, Texture.Height );

			// UV quads are written in the node's UVQuadOffsets order, which has to match the face
			// order above.
			for ( int i = 0 ; i < _block.UVQuadOffsets.Length ; i++ )
			{
				Point[] points = ModelBlock.GetUVPoints( i, _block.UVQuadOffsets[ i ], _block.Size );
				Point[] transforms = BaseBlock.ApplyQuadUVTransform( points, _block.UVQuadOffsets[ i ], _block.UVQuadTransforms[ i ] );

				Vector2[] uvs = new Vector2[ 4 ];
				for ( int j = 0 ; j < 4 ; j++ )
				{
					uvs[ j ] = new Vector2( transforms[ j ].X, transforms[ j ].Y ) / textureSize;
				}

				ExportOBJWriteQuadUV( uvs, _strbCode );
			}

			for ( int i = 0 ; i < 6 ; i++ )
			{
				// OBJ indices start at 1. For example, block 2, face 3 starts at 1 + 48 + 12 = 61.
				int faceIndex = 1 + _iBlockIndex * 24 + i * 4;

				// Each quad is split into two triangles, (0,2,3) and (0,1,2), using the face's
				// four consecutive vertices.
				_strbCode.AppendFormat( "f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}\n", faceIndex, faceIndex + 2, faceIndex + 3 );
				_strbCode.AppendFormat( "f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}\n", faceIndex, faceIndex + 1, faceIndex + 2 );
			}

			_strbCode.Append( "\n" );

			// The index is advanced before recursing, so children take the next 24-vertex groups.
			// The final count is returned so sibling and root calls continue from it.
			_iBlockIndex++;

			foreach ( ModelNode child in _block.Children )
			{
				_iBlockIndex = ExportOBJCube( child, _strbCode, matRot, _iBlockIndex );
			}

			return _iBlockIndex;
		}
	}
}
