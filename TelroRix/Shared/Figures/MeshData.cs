namespace TelroRix.Shared.Figures {
	/// <summary>
	/// A retained triangle mesh: one set of vertices shared by every triangle that
	/// references them.
	/// </summary>
	public sealed class MeshData {
		/// <summary>Cache key for the mesh.</summary>
		public string Key;
		/// <summary>Vertex positions in the parent's local units.</summary>
		public V3[] Positions;
		/// <summary>Per-vertex normals.</summary>
		public V3[] Normals;
		/// <summary>
		/// Per-vertex UVs, indexed like Positions.
		/// </summary>
		public V2[] Uvs;
		/// <summary>Triangle list: [a,b,c, a,b,c, …], indices into the vertex arrays.</summary>
		public int[] Triangles;

		/// <summary>
		/// Null Positions counts as empty, not as an error.
		/// </summary>
		public int VertexCount { get { return Positions == null ? 0 : Positions.Length; } }
	}
}
