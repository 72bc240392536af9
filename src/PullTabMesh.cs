/*
 * Builds two small procedural meshes. One is a flat elliptical disc for the can opening. The other
 * is a pull tab: a thick elliptical ring with a tongue, built from quads. Each vertex ends up in
 * only one face, so the recalculated normals give flat, hard-edged faces.
 */
using UnityEngine;

namespace Energos
{
    internal static class PullTabMesh
    {
        private const int CircleSegments = 14;

        internal static Mesh CreateOpening()
        {
            Vector3[] vertices = new Vector3[1 + CircleSegments];
            // There are 14 fan triangles around centre vertex 0, on an ellipse 0.009 wide in x and
            // 0.011 in z.
            int[] triangles = new int[CircleSegments * 3];
            for (int segment = 0; segment < CircleSegments; segment++)
            {
                float angle = segment * 2f * Mathf.PI / CircleSegments;
                vertices[segment + 1] = new Vector3(0.009f * Mathf.Cos(angle), 0f, 0.011f * Mathf.Sin(angle));
                triangles[3 * segment] = 0;
                // The modulo wraps segment 13 back to vertex 1, closing the fan. The order centre,
                // next, current sets which way the face normal points.
                triangles[3 * segment + 1] = (segment + 1) % CircleSegments + 1;
                triangles[3 * segment + 2] = segment + 1;
            }
            Mesh mesh = new Mesh { name = "Energos dark opening" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            return mesh;
        }

        internal static Mesh Create()
        {
            const float topHeight = .0025f, bottomHeight = .0004f;
            // Returns a point on the inner or outer ellipse of the ring, centred at z -0.0164, at
            // the given height.
            Vector3 Ring(int segment, bool inside, float height)
            {
                float angle = segment * 2f * Mathf.PI / CircleSegments;
                return new Vector3(Mathf.Cos(angle) * (inside ? .0064f : .0109f), height,
                    -.0164f + Mathf.Sin(angle) * (inside ? .0079f : .0141f));
            }

            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>();
            // Each quad gets four fresh vertices, so normals are not averaged across edges.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int first = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
                indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
            }

            // Each segment adds top, bottom (reversed winding), outer wall and inner wall. At next
            // = 14 the angle is 2π, which lands on segment 0 and closes the ring.
            for (int segment = 0; segment < CircleSegments; segment++)
            {
                int next = segment + 1;
                Face(Ring(segment, false, topHeight), Ring(segment, true, topHeight),
                    Ring(next, true, topHeight), Ring(next, false, topHeight));
                Face(Ring(next, false, bottomHeight), Ring(next, true, bottomHeight),
                    Ring(segment, true, bottomHeight), Ring(segment, false, bottomHeight));
                Face(Ring(segment, false, bottomHeight), Ring(segment, false, topHeight),
                    Ring(next, false, topHeight), Ring(next, false, bottomHeight));
                Face(Ring(next, true, bottomHeight), Ring(next, true, topHeight),
                    Ring(segment, true, topHeight), Ring(segment, true, bottomHeight));
            }

            // The tongue narrows from 0.0128 wide at its root to 0.0096 at its tip.
            Vector3 rootLeft = new Vector3(-.0064f, topHeight, -.006f);
            Vector3 tipLeft = new Vector3(-.0048f, topHeight, .009f);
            Vector3 tipRight = new Vector3(.0048f, topHeight, .009f);
            Vector3 rootRight = new Vector3(.0064f, topHeight, -.006f);
            Face(rootLeft, tipLeft, tipRight, rootRight);

            // The drop of 0.0021 puts the tongue's underside at 0.0004, level with the ring's
            // bottom. Walls are added on three sides, with none at the root edge.
            Vector3 drop = Vector3.down * (bottomHeight + .0017f);
            Face(rootLeft + drop, rootRight + drop, tipRight + drop, tipLeft + drop);
            Face(rootLeft, rootLeft + drop, tipLeft + drop, tipLeft);
            Face(tipLeft, tipLeft + drop, tipRight + drop, tipRight);
            Face(tipRight, tipRight + drop, rootRight + drop, rootRight);

            Mesh mesh = new Mesh { name = "Energos pull tab" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
