/*
 * Packs Unity meshes into a flat byte array and back. Each mesh is written as an 8-byte header
 * holding the vertex count and the triangle-index count, then three floats per vertex, then one
 * int per index. Meshes are written back to back with no overall count. Reading loops while at
 * least a header's worth of bytes remains, so meshes come back in the order written. Only
 * positions and triangle indices are stored; normals are recalculated on load.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal static class MeshSerializer
{
    /// <summary>
    /// Two Int32 counts. ReadMeshes also uses this as the smallest remainder worth starting another
    /// mesh on.
    /// </summary>
    private static int HeaderSize = 8;

    internal static byte[] Serialize(IEnumerable<Mesh> meshes)
    {
        // A null sequence gives null; an empty sequence gives an empty array.
        if (meshes == null)
            return null;
        return WriteMeshes(meshes);
    }

    internal static IList<Mesh> Deserialize(byte[] data)
    {
        List<Mesh> meshes = new List<Mesh>();
        meshes.AddRange(ReadMeshes(data));
        return meshes;
    }

    internal static byte[] WriteMeshes(IEnumerable<Mesh> meshes)
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            foreach (Mesh mesh in meshes)
                WriteMesh(writer, mesh, null);

            // Rewinds and copies the whole stream into a new array of its exact length.
            stream.Position = 0L;
            byte[] result = new byte[stream.Length];
            stream.Read(result, 0, result.Length);
            return result;
        }
    }

    private static IEnumerable<Mesh> ReadMeshes(byte[] data)
    {
        List<Mesh> meshes = new List<Mesh>();
        using (MemoryStream stream = new MemoryStream(data))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            // A trailing remainder of 1 to 7 bytes is ignored. A header that claims more data than
            // remains makes the reads throw EndOfStreamException.
            while (reader.BaseStream.Length - reader.BaseStream.Position >= HeaderSize)
                meshes.Add(ReadMesh(reader));
        }
        return meshes;
    }

    private static void WriteMesh(BinaryWriter writer, Mesh mesh, Transform transform = null)
    {
        // The second count is triangles.Length, a count of indices, not triangles. Example: a quad
        // with 4 vertices and 6 indices takes 8 + 48 + 24 = 80 bytes.
        WriteHeader(writer, mesh.vertexCount, mesh.triangles.Length);
        WriteVertices(writer, mesh.vertices, transform);
        WriteTriangles(writer, mesh.triangles);
    }

    private static Mesh ReadMesh(BinaryReader reader)
    {
        int vertexCount;
        int triangleCount;
        ReadHeader(reader, out vertexCount, out triangleCount);
        Vector3[] vertices = ReadVertices(reader, vertexCount);
        int[] triangles = ReadTriangles(reader, triangleCount);
        Mesh mesh = new Mesh { vertices = vertices, triangles = triangles };
        // Normals are not stored, so they are rebuilt from the loaded geometry.
        mesh.RecalculateNormals();
        return mesh;
    }

    private static void WriteHeader(BinaryWriter writer, int vertexCount, int triangleCount)
    {
        writer.Write(vertexCount);
        writer.Write(triangleCount);
    }

    private static void ReadHeader(BinaryReader reader, out int vertexCount, out int triangleCount)
    {
        vertexCount = reader.ReadInt32();
        triangleCount = reader.ReadInt32();
    }

    private static void WriteVertices(BinaryWriter writer, Vector3[] vertices, Transform transform = null)
    {
        // WriteMesh is only called with a null transform, so vertices are written in mesh-local
        // space. When a transform is given, TransformPoint bakes in world positions.
        if (transform != null)
        {
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 point = transform.TransformPoint(vertices[i]);
                writer.Write(point.x);
                writer.Write(point.y);
                writer.Write(point.z);
            }
            return;
        }
        foreach (Vector3 vertex in vertices)
        {
            writer.Write(vertex.x);
            writer.Write(vertex.y);
            writer.Write(vertex.z);
        }
    }

    private static Vector3[] ReadVertices(BinaryReader reader, int count)
    {
        Vector3[] vertices = new Vector3[count];
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        return vertices;
    }

    private static void WriteTriangles(BinaryWriter writer, int[] triangles)
    {
        foreach (int index in triangles)
            writer.Write(index);
    }

    private static int[] ReadTriangles(BinaryReader reader, int count)
    {
        int[] triangles = new int[count];
        for (int i = 0; i < triangles.Length; i++)
            triangles[i] = reader.ReadInt32();
        return triangles;
    }
}
