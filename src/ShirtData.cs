/*
 * Decompresses a gzip blob and parses it as a header followed by a count of shirt records, then
 * builds a skinned Unity Mesh from any one record. LoadAll reads each record's fields in one fixed
 * order: strings, bone paths with their bind matrices, per-vertex arrays, then triangle indices. A
 * change to that order breaks every record after it. Str handles every length-prefixed string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ElbeVel {
  /// One shirt: target body, transform paths, skinning data and mesh geometry.
  public class ShirtData {
    public string bodyName;
    public string spawnPath;
    public string[] hidePaths;
    public string[] bonePaths;
    public Matrix4x4[] bindposes;
    public int rootBone;
    public Vector3[] positions, normals;
    public Vector2[] uvs;
    public BoneWeight[] weights;
    public int[] triangles;

    /// Load the packaged gzip-compressed blob.
    public static List<ShirtData> LoadAll(byte[] gz) {
      byte[] raw;
      // The whole blob is decompressed into memory first, and the reader below works on that byte
      // array.
      using (var comp = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
      using (var ms = new MemoryStream()) { comp.CopyTo(ms); raw = ms.ToArray(); }
      var outList = new List<ShirtData>();
      using (var r = new BinaryReader(new MemoryStream(raw))) {
        string magic = Encoding.ASCII.GetString(r.ReadBytes(9));
        // A wrong header throws before any record is read, so a partial list is never returned.
        if (magic != "BELROVIK1") throw new InvalidDataException("bad magic " + magic);
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) {
          var d = new ShirtData();
          d.bodyName  = Str(r);
          d.spawnPath = Str(r);
          int nh = r.ReadInt32();
          d.hidePaths = new string[nh];
          for (int k = 0; k < nh; k++) d.hidePaths[k] = Str(r);
          int nb = r.ReadInt32();
          d.bonePaths = new string[nb];
          d.bindposes = new Matrix4x4[nb];
          for (int k = 0; k < nb; k++) {
            d.bonePaths[k] = Str(r);
            var m = new Matrix4x4();
            for (int rr = 0; rr < 4; rr++)
              for (int c = 0; c < 4; c++) m[rr, c] = r.ReadSingle();
            d.bindposes[k] = m;
          }
          d.rootBone = r.ReadInt32();
          int nv = r.ReadInt32();
          d.positions = new Vector3[nv];
          for (int k = 0; k < nv; k++) d.positions[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
          d.normals = new Vector3[nv];
          for (int k = 0; k < nv; k++) d.normals[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
          d.uvs = new Vector2[nv];
          for (int k = 0; k < nv; k++) d.uvs[k] = new Vector2(r.ReadSingle(), r.ReadSingle());
          // All bone indices come before all weights, four per vertex, so vertex 2 uses entries 8
          // to 11 of both arrays.
          var bi = new int[nv * 4]; for (int k = 0; k < nv*4; k++) bi[k] = r.ReadInt32();
          var bw = new float[nv * 4]; for (int k = 0; k < nv*4; k++) bw[k] = r.ReadSingle();
          d.weights = new BoneWeight[nv];
          for (int k = 0; k < nv; k++) {
            d.weights[k] = new BoneWeight {
              boneIndex0 = bi[k*4],   weight0 = bw[k*4],
              boneIndex1 = bi[k*4+1], weight1 = bw[k*4+1],
              boneIndex2 = bi[k*4+2], weight2 = bw[k*4+2],
              boneIndex3 = bi[k*4+3], weight3 = bw[k*4+3] };
          }
          int nt = r.ReadInt32();
          // nt counts triangles, so nt = 2 reads six vertex indices.
          d.triangles = new int[nt * 3];
          for (int k = 0; k < nt*3; k++) d.triangles[k] = r.ReadInt32();
          outList.Add(d);
        }
      }
      return outList;
    }

    static string Str(BinaryReader r) {
      // A 32-bit little-endian byte count precedes the UTF-8 bytes, and a count of 0 gives an
      // empty string.
      int n = r.ReadInt32();
      return Encoding.UTF8.GetString(r.ReadBytes(n));
    }

    /// Build the Mesh from this shirt's data.
    public Mesh BuildMesh() {
      // The vertices are set before the triangles because Unity checks triangle indices against
      // the current vertex count.
      var m = new Mesh {
        name = "meshBelrovikShirt_" + bodyName,
        vertices = positions, normals = normals, uv = uvs,
        boneWeights = weights, bindposes = bindposes, triangles = triangles };
      // Tangents come from the positions, normals and UVs already set.
      m.RecalculateBounds(); m.RecalculateTangents();
      return m;
    }
  }
}
