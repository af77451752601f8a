/*
 * Builds vertex and index data for editor shapes. Each shape's constructor appends quads and line
 * segments to the base class's working lists, then calls Build, which copies the lists into the
 * public arrays and empties them. Triangle and line indices both point into the same Vertices
 * array. Pyramid, Sphere and Disc fill only Indices, Grid and the two bounding volumes fill only
 * LineIndices, and Box fills both.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CraftStudio.Render.Primitives
{
    /// <summary>
    /// Every two consecutive LineIndices name the two ends of one segment in Vertices.
    /// </summary>
    internal interface ILinePrimitive
    {
        VertexPositionNormalTexture[] Vertices { get; }
        short[] LineIndices { get; }
    }

    /// <summary>
    /// Vertices with triangle indices (and line indices for wireframes), centered on the origin.
    /// </summary>
    internal abstract class Primitive : ILinePrimitive
    {
        public VertexPositionNormalTexture[] Vertices { get; protected set; }
        /// <summary>
        /// Read three at a time as triangles; short indices mean a shape's vertex count must stay
        /// below 32768.
        /// </summary>
        public short[] Indices { get; protected set; }
        public short[] LineIndices { get; protected set; }

        protected List<VertexPositionNormalTexture> mlVertices = new List<VertexPositionNormalTexture>();
        protected List<short> mlIndices = new List<short>();
        protected List<short> mlLineIndices = new List<short>();

        protected void AddQuad(Vector3 _v0, Vector3 _v1, Vector3 _v2, Vector3 _v3, Vector2 _vUVScale)
        {
            // UVs go (0,0), (1,0), (1,1), (0,1) around the corners, times the scale, so a scale of
            // (2,3) gives (0,0), (2,0), (2,3), (0,3).
            AddQuad(new[] { _v0, _v1, _v2, _v3 }, new[] { new Vector2(0, 0) * _vUVScale, new Vector2(1, 0) * _vUVScale, new Vector2(1, 1) * _vUVScale, new Vector2(0, 1) * _vUVScale });
        }

        protected void AddQuad(Vector3[] _aCorners, Vector2[] _aUVs)
        {
            short iBase = (short)mlVertices.Count;
            // The normal is the cross product of the two diagonals, so it stays non-zero when two
            // corners coincide, as on the pyramid's sides and the sphere's pole rows; a quad with
            // parallel or zero diagonals gets a zero normal, which must not be normalized.
            Vector3 vNormal = Vector3.Cross(_aCorners[3] - _aCorners[1], _aCorners[2] - _aCorners[0]);
            if (vNormal != Vector3.Zero) vNormal.Normalize();
            for (int i = 0; i < 4; i++)
            {
                mlVertices.Add(new VertexPositionNormalTexture(_aCorners[i], vNormal, _aUVs[i]));
            }
            // Two triangles share the 0–2 diagonal, (0,1,2) and (0,2,3), so the caller's corner
            // order sets the winding.
            mlIndices.AddRange(new short[] { iBase, (short)(iBase + 1), (short)(iBase + 2), iBase, (short)(iBase + 2), (short)(iBase + 3) });
        }

        protected void AddLine(Vector3 _v0, Vector3 _v1)
        {
            mlLineIndices.Add((short)mlVertices.Count);
            mlVertices.Add(new VertexPositionNormalTexture(_v0, Vector3.Zero, Vector2.Zero));
            mlLineIndices.Add((short)mlVertices.Count);
            mlVertices.Add(new VertexPositionNormalTexture(_v1, Vector3.Zero, Vector2.Zero));
        }

        protected void AddCircle(Vector3 _vCenter, Vector3 _vAxisU, Vector3 _vAxisV, float _fRadius, int _iSegments, float _fStartAngle, float _fArc)
        {
            // Segment i runs from angle start + arc·i/n to start + arc·(i+1)/n, at point centre +
            // (U·cos a + V·sin a)·radius; n = 4, start 0 and arc 2π put the ends at 0, π/2, π,
            // 3π/2 and 2π, closing the loop.
            for (int i = 0; i < _iSegments; i++)
            {
                float fA0 = _fStartAngle + _fArc * i / _iSegments;
                float fA1 = _fStartAngle + _fArc * (i + 1) / _iSegments;
                AddLine(_vCenter + (_vAxisU * (float)Math.Cos(fA0) + _vAxisV * (float)Math.Sin(fA0)) * _fRadius,
                        _vCenter + (_vAxisU * (float)Math.Cos(fA1) + _vAxisV * (float)Math.Sin(fA1)) * _fRadius);
            }
        }

        protected void Build()
        {
            // Clearing makes the next Add start again at index 0, so calling Box.Setup a second
            // time replaces the arrays instead of appending to them.
            Vertices = mlVertices.ToArray();
            Indices = mlIndices.ToArray();
            LineIndices = mlLineIndices.ToArray();
            mlVertices.Clear();
            mlIndices.Clear();
            mlLineIndices.Clear();
        }
    }

    /// <summary>
    /// Axis-aligned box: 6 textured faces (4 vertices each) and its 12 edges as line indices.
    /// </summary>
    internal class Box : Primitive
    {
        private Vector2 mvUVScale;

        public Box(Vector3 _vSize) : this(_vSize, Vector2.One)
        {
        }

        public Box(Vector3 _vSize, Vector2 _vUVScale)
        {
            mvUVScale = _vUVScale;
            Setup(_vSize);
        }

        public void Setup(Vector3 _vSize)
        {
            // Bit 0 of i picks the sign of X, bit 1 the sign of Y and bit 2 the sign of Z; c[5]
            // (binary 101) is (+X, -Y, +Z) and c[0] is the all-negative corner.
            Vector3 h = _vSize / 2f;
            Vector3[] c = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                c[i] = new Vector3((i & 1) != 0 ? h.X : -h.X, (i & 2) != 0 ? h.Y : -h.Y, (i & 4) != 0 ? h.Z : -h.Z);
            }
            AddQuad(c[6], c[7], c[5], c[4], mvUVScale); // +Z
            AddQuad(c[7], c[3], c[1], c[5], mvUVScale); // +X
            AddQuad(c[3], c[2], c[0], c[1], mvUVScale); // -Z
            AddQuad(c[2], c[6], c[4], c[0], mvUVScale); // -X
            AddQuad(c[2], c[3], c[7], c[6], mvUVScale); // +Y
            AddQuad(c[4], c[5], c[1], c[0], mvUVScale); // -Y

            // The first four pairs differ in bit 0 (X edges), the next four in bit 1 (Y edges) and
            // the last four in bit 2 (Z edges).
            int[] aEdges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
            for (int i = 0; i < aEdges.Length; i += 2)
            {
                // Edges reuse face vertices instead of calling AddLine, so this must run before
                // Build, while mlVertices still holds this box's quads.
                mlLineIndices.Add(FindCorner(c[aEdges[i]]));
                mlLineIndices.Add(FindCorner(c[aEdges[i + 1]]));
            }
            Build();
        }

        private short FindCorner(Vector3 _v)
        {
            return (short)mlVertices.FindIndex(x => x.Position == _v);
        }
    }

    /// <summary>
    /// Four-sided pyramid standing on the XZ plane, tip up (+Y).
    /// </summary>
    internal class Pyramid : Primitive
    {
        public Pyramid(float _fBaseSize, float _fHeight)
        {
            float h = _fBaseSize / 2f;
            Vector3 vTip = new Vector3(0, _fHeight, 0);
            Vector3[] c = { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) };
            for (int i = 0; i < 4; i++)
            {
                // The tip is passed twice, so the (c[i+1], tip, tip) triangle has zero area and
                // only (c[i+1], tip, c[i]) covers the side.
                AddQuad(c[(i + 1) % 4], vTip, vTip, c[i], Vector2.One);
            }
            AddQuad(c[3], c[2], c[1], c[0], Vector2.One);
            Build();
        }
    }

    /// <summary>
    /// UV sphere.
    /// </summary>
    internal class Sphere : Primitive
    {
        public Sphere(int _iSegments, float _fRadius)
        {
            // There are _iSegments latitude bands from -π/2 to +π/2, each crossed by 2·_iSegments
            // longitude steps of the same π/_iSegments angle; 8 segments give 128 quads and 512
            // vertices, and 63 is the largest count whose 8·n² vertices fit short indices.
            for (int j = 0; j < _iSegments; j++)
            {
                float fLat0 = MathHelper.Pi * j / _iSegments - MathHelper.PiOver2;
                float fLat1 = MathHelper.Pi * (j + 1) / _iSegments - MathHelper.PiOver2;
                for (int i = 0; i < _iSegments * 2; i++)
                {
                    float fLon0 = MathHelper.Pi * i / _iSegments;
                    float fLon1 = MathHelper.Pi * (i + 1) / _iSegments;
                    AddQuad(Point(fLat0, fLon0, _fRadius), Point(fLat0, fLon1, _fRadius), Point(fLat1, fLon1, _fRadius), Point(fLat1, fLon0, _fRadius), Vector2.One);
                }
            }
            Build();
        }

        private static Vector3 Point(float _fLat, float _fLon, float _fRadius)
        {
            return new Vector3((float)(Math.Cos(_fLat) * Math.Cos(_fLon)), (float)Math.Sin(_fLat), (float)(Math.Cos(_fLat) * Math.Sin(_fLon))) * _fRadius;
        }
    }

    /// <summary>
    /// Flat ring in the XZ plane (normal +Y), both sides.
    /// </summary>
    internal class Disc : Primitive
    {
        public Disc(float _fOuterRadius, float _fInnerRadius, int _iSegments)
        {
            for (int i = 0; i < _iSegments; i++)
            {
                float fA0 = MathHelper.TwoPi * i / _iSegments;
                float fA1 = MathHelper.TwoPi * (i + 1) / _iSegments;
                Vector3 vD0 = new Vector3((float)Math.Cos(fA0), 0, (float)Math.Sin(fA0));
                Vector3 vD1 = new Vector3((float)Math.Cos(fA1), 0, (float)Math.Sin(fA1));
                AddQuad(vD0 * _fInnerRadius, vD0 * _fOuterRadius, vD1 * _fOuterRadius, vD1 * _fInnerRadius, Vector2.One);
                // These are the same four points in reverse order, so this copy has the opposite
                // winding and normal, and the ring shows from both sides.
                AddQuad(vD1 * _fInnerRadius, vD1 * _fOuterRadius, vD0 * _fOuterRadius, vD0 * _fInnerRadius, Vector2.One);
            }
            Build();
        }
    }

    /// <summary>
    /// Square grid of lines on the XZ plane, as vertex pairs.
    /// </summary>
    internal class Grid : Primitive
    {
        public Grid(float _fSize, int _iDivisions)
        {
            float h = _fSize / 2f;
            for (int i = 0; i <= _iDivisions; i++)
            {
                // Size 10 with 2 divisions puts lines at -5, 0 and 5 in each direction, 3 + 3
                // lines in all.
                float f = -h + _fSize * i / _iDivisions;
                AddLine(new Vector3(f, 0, -h), new Vector3(f, 0, h));
                AddLine(new Vector3(-h, 0, f), new Vector3(h, 0, f));
            }
            Build();
        }
    }

    /// <summary>
    /// Sphere bounding volume drawn as three great circles.
    /// </summary>
    internal class SphereBV : Primitive
    {
        public SphereBV(float _fRadius, int _iSegments)
        {
            AddCircle(Vector3.Zero, Vector3.UnitX, Vector3.UnitY, _fRadius, _iSegments, 0, MathHelper.TwoPi);
            AddCircle(Vector3.Zero, Vector3.UnitX, Vector3.UnitZ, _fRadius, _iSegments, 0, MathHelper.TwoPi);
            AddCircle(Vector3.Zero, Vector3.UnitY, Vector3.UnitZ, _fRadius, _iSegments, 0, MathHelper.TwoPi);
            Build();
        }
    }

    /// <summary>
    /// Capsule bounding volume (Y axis): two rings, four side lines and the cap arcs.
    /// </summary>
    internal class CapsuleBV : Primitive
    {
        public CapsuleBV(float _fRadius, float _fHeight, int _iSegments)
        {
            // _fHeight is the distance between the ring centres: radius 1 and height 2 put the
            // rings at y = ±1 and the cap tips at y = ±2.
            Vector3 vTop = Vector3.UnitY * (_fHeight / 2f);
            foreach (Vector3 vCenter in new[] { vTop, -vTop })
            {
                AddCircle(vCenter, Vector3.UnitX, Vector3.UnitZ, _fRadius, _iSegments, 0, MathHelper.TwoPi);
            }
            foreach (Vector3 vSide in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitZ, -Vector3.UnitZ })
            {
                AddLine(vTop + vSide * _fRadius, -vTop + vSide * _fRadius);
            }
            // With V = +Y, angles 0 to π have non-negative sine and arc over the top; the bottom
            // arcs start at π, so their sine is non-positive and they bulge downward.
            AddCircle(vTop, Vector3.UnitX, Vector3.UnitY, _fRadius, _iSegments, 0, MathHelper.Pi);
            AddCircle(vTop, Vector3.UnitZ, Vector3.UnitY, _fRadius, _iSegments, 0, MathHelper.Pi);
            AddCircle(-vTop, Vector3.UnitX, Vector3.UnitY, _fRadius, _iSegments, MathHelper.Pi, MathHelper.Pi);
            AddCircle(-vTop, Vector3.UnitZ, Vector3.UnitY, _fRadius, _iSegments, MathHelper.Pi, MathHelper.Pi);
            Build();
        }
    }
}
