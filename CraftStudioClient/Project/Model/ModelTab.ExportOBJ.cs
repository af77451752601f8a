/*
 * Writes one textured quad of a model into Wavefront OBJ text, appending its corner positions as
 * "v" lines, its normal as "vn" lines and its texture coordinates as "vt" lines to a shared
 * StringBuilder. Every number is formatted with the invariant culture, so the decimal separator is
 * always a point; a comma in some locales would break the space-separated OBJ fields. Each helper
 * only appends, so the order in which they are called decides the order of the blocks in the
 * output.
 */
using Microsoft.Xna.Framework;
using System.Globalization;
using System.Text;

namespace CraftStudio.Project.Model
{
    partial class ModelTab : RendererAssetTab
    {
        public enum ModelTabEditMode
        {
            Build,
            Paint,
            Animate
        }

        /// <summary>
        /// Writes one "v x y z" line per element, in array order, so four corners give four lines
        /// and an empty array writes nothing.
        /// </summary>
        private void ExportOBJWriteQuadPositions(Vector3[] _vertices, StringBuilder _strbCode)
        {
            foreach (Vector3 vVertex in _vertices)
            {
                _strbCode.AppendFormat("v {0} {1} {2}\n", vVertex.X.ToString(CultureInfo.InvariantCulture.NumberFormat), vVertex.Y.ToString(CultureInfo.InvariantCulture.NumberFormat), vVertex.Z.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
        }

        /// <summary>
        /// Writes the same normal four times, one "vn" line per quad corner, matching the four "v"
        /// and four "vt" lines the sibling writers emit for a quad.
        /// </summary>
        private void ExportOBJWriteQuadNormal(Vector3 _vNormal, StringBuilder _strbCode)
        {
            _strbCode.AppendFormat("vn {0} {1} {2}\n", _vNormal.X.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Y.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Z.ToString(CultureInfo.InvariantCulture.NumberFormat));
            _strbCode.AppendFormat("vn {0} {1} {2}\n", _vNormal.X.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Y.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Z.ToString(CultureInfo.InvariantCulture.NumberFormat));
            _strbCode.AppendFormat("vn {0} {1} {2}\n", _vNormal.X.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Y.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Z.ToString(CultureInfo.InvariantCulture.NumberFormat));
            _strbCode.AppendFormat("vn {0} {1} {2}\n", _vNormal.X.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Y.ToString(CultureInfo.InvariantCulture.NumberFormat), _vNormal.Z.ToString(CultureInfo.InvariantCulture.NumberFormat));
        }

        /// <summary>
        /// Needs at least four UVs, since indices 0 to 3 are read directly and a shorter array
        /// throws IndexOutOfRangeException; entries past index 3 are ignored.
        /// </summary>
        private void ExportOBJWriteQuadUV(Vector2[] _avUV, StringBuilder _strbCode)
        {
            // V is flipped because XNA texture coordinates start at the top edge while OBJ starts
            // at the bottom, so a Y of 0.25 is written as 0.75.
            _strbCode.AppendFormat("vt {0} {1}\n", _avUV[0].X.ToString(CultureInfo.InvariantCulture.NumberFormat), (1 - _avUV[0].Y).ToString(CultureInfo.InvariantCulture.NumberFormat));
            _strbCode.AppendFormat("vt {0} {1}\n", _avUV[1].X.ToString(CultureInfo.InvariantCulture.NumberFormat), (1 - _avUV[1].Y).ToString(CultureInfo.InvariantCulture.NumberFormat));
            _strbCode.AppendFormat("vt {0} {1}\n", _avUV[2].X.ToString(CultureInfo.InvariantCulture.NumberFormat), (1 - _avUV[2].Y).ToString(CultureInfo.InvariantCulture.NumberFormat));
            _strbCode.AppendFormat("vt {0} {1}\n", _avUV[3].X.ToString(CultureInfo.InvariantCulture.NumberFormat), (1 - _avUV[3].Y).ToString(CultureInfo.InvariantCulture.NumberFormat));
        }
    }
}
