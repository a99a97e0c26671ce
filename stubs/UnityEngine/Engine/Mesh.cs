// Stands in for the Unity engine: Mesh as plain arrays, with bounds and normals computed on request.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A Mesh stores plain arrays with one index array per submesh, returns copies from its public
    /// getters, and derives bounds and normals from those arrays.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        Vector2[] _uv = Array.Empty<Vector2>();
        readonly List<int[]> subs = new List<int[]> { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = value ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = value ?? Array.Empty<Vector3>(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value ?? Array.Empty<Vector2>(); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs.Clear(); subs.Add(value ?? Array.Empty<int>()); }
        }
        internal Vector3[] verts => _vertices;
        internal int[] tris => subs.Count == 1 ? subs[0] : triangles;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped here, while Unity keeps up to eight.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh)
        {
            while (subs.Count <= submesh) subs.Add(Array.Empty<int>());
            subs[submesh] = tris.ToArray();
        }
        public void Clear() { _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _uv = Array.Empty<Vector2>(); subs.Clear(); subs.Add(Array.Empty<int>()); bounds = default; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Bounds.Min(min, v); max = Bounds.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        /// <summary>
        /// Both methods do nothing here, while Unity computes tangents and, after
        /// UploadMeshData(true), makes the mesh unreadable.
        /// </summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal override Object Clone()
        {
            var m = new Mesh { _vertices = _vertices, _normals = _normals, _uv = _uv, indexFormat = indexFormat, bounds = bounds };
            m.subs.Clear(); m.subs.AddRange(subs);
            return m;
        }
    }
}
