/*
 * Caches one convex shape placed at a centre and rotation, so that contact tests can read world
 * vertices and face planes without transforming them on every query. Set reallocates its arrays
 * only when the vertex or face count changes.
 */
using System;
using System.Numerics;

namespace RumbleFlightTrainer;

// World polyhedron: vertices in world space, face normals world space with planes dot(n, x) = d.
internal sealed class WorldShape
{
    public Vector3[] Vertices = Array.Empty<Vector3>();
    public Vector3[] Normals = Array.Empty<Vector3>();
    public float[] Planes = Array.Empty<float>();
    public int Step = -1;

    public void Set(ConvexShape shape, Vector3 centre, Quaternion rotation)
    {
        if (Vertices.Length != shape.Vertices.Length) Vertices = new Vector3[shape.Vertices.Length];
        if (Normals.Length != shape.FaceNormals.Length) { Normals = new Vector3[shape.FaceNormals.Length]; Planes = new float[shape.FaceNormals.Length]; }
        var m = Matrix4x4.CreateFromQuaternion(rotation);
        for (int i = 0; i < Vertices.Length; i++) Vertices[i] = centre + Vector3.Transform(shape.Vertices[i], m);
        for (int i = 0; i < Normals.Length; i++)
        {
            Normals[i] = Vector3.TransformNormal(shape.FaceNormals[i], m);
            // Rotation keeps the local offset, and translation adds dot(n, centre): n = UnitX,
            // offset 1 and centre x = 3 give d = 4.
            Planes[i] = Vector3.Dot(Normals[i], centre) + shape.FaceOffsets[i];
        }
    }
}
