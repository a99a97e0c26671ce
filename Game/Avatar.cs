/*
 * Builds a walking explorer figure from a shared figure description and animates it every frame.
 * Build assembles the parts, looks up the named joints it will drive, and adds a hidden ring of
 * water ripples. Update checks for water below the figure, eases swim and sit weights, and layers
 * swim, sit, staff and rowing poses over the walk pose. Only after that does it write the result
 * to the joints and the root transform. The static flags (OnDeck, InBoat, Rowing) and the mesh
 * caches are shared by every Avatar.
 */
using System.Collections.Generic;
using TelroRix.Shared.Figures;
using UnityEngine;


public class Avatar : MonoBehaviour
{
	/// <summary>
	/// Joint transforms found by name in Build; Update writes to them every frame.
	/// </summary>
	private Transform _legL, _legR, _armL, _armR, _body, _staffRoot, _hatBand, _neck, _pack, _eyeL, _eyeR;
	/// <summary>
	/// Set to -1 until Build runs. It lets SetLevel skip rebuilding when the level has not changed.
	/// </summary>
	private int _level = -1;
	private readonly ExplorerPose _pose = new ExplorerPose(0);
	private float _phase;
	public float Speed;
	float _swim;
	float _nextWater;
	public bool Swimming { get; private set; }
	Transform _ripple;
	public bool Sit;
	float _sit;
	/// <summary>
	/// A negative value means the effect is idle. Tap and Stumble set it to 0, and it then runs up
	/// to 1.
	/// </summary>
	float _tap = -1, _stumble = -1f;
	Transform _dowseGlow;
	static Material _dowseMat;
	/// <summary>
	/// These flags are static, so they apply to every Avatar at once.
	/// </summary>
	public static bool OnDeck;
	public static bool InBoat;
	public static bool Rowing = true;

	public static Avatar Build(Transform parent, int level)
	{
		// Levels are clamped to 0..4, so a level of 7 builds the same figure as level 4.
		level = Mathf.Clamp(level, 0, 4);
		var b = FigureBuilder.Build(ExplorerFigure.Build(level), parent);
		var av = b.Root.gameObject.AddComponent<Avatar>();
		av._body = b.Find("Body");
		av._pack = b.Find("Pack");
		av._neck = b.Find("Neck");
		av._eyeL = b.Find("EyeL"); av._eyeR = b.Find("EyeR");
		av._hatBand = b.Find("HatBand");
		av._legL = b.Find("LegL"); av._legR = b.Find("LegR");
		av._armL = b.Find("ArmL"); av._armR = b.Find("ArmR");
		av._staffRoot = b.Find("Staff");
		av._level = level;
		// The ripple is parented to the same parent as the figure, not to the figure itself, so it
		// does not sink or tilt when Update moves the avatar's own transform.
		var ripple = new GameObject("Ripple").transform;
		ripple.SetParent(parent, false);
		ripple.localPosition = new Vector3(0, 0.05f, 0);
		var rMat = Look.Transparent(new Color(0.92f, 0.97f, 1f, 0.45f));
		for (int i = 0; i < 12; i++)
		{
			// Twelve flattened spheres are placed at 30° steps on a circle of radius 0.5. Each is
			// rotated by -a so it lies along the ring.
			float a = i * Mathf.PI / 6f;
			Prim(PrimitiveType.Sphere, ripple, new Vector3(Mathf.Cos(a)*0.5f, 0, Mathf.Sin(a)*0.5f),
				new Vector3(0.16f, 0.02f, 0.1f), rMat, new Vector3(0, -a * Mathf.Rad2Deg, 0));
		}
		ripple.gameObject.SetActive(false);
		av._ripple = ripple;
		return av;
	}

	public void SetLevel(int level)
	{
		level = Mathf.Clamp(level, 0, 4);
		// Returning early here keeps the staff from being destroyed and rebuilt every time the
		// same level is set again.
		if (level == _level)
			return;
		_level = level;
		_hatBand.GetComponent<MeshRenderer>().sharedMaterial =
			FigureBuilder.ToMaterial(MaterialSpec.Cloth(ExplorerFigure.BandColor(level), ClothKind.Felt, 0.3f));
		// The loop runs backwards so the child indices stay valid while old staff parts are
		// destroyed. The new parts are then built under the same root.
		for (int i = _staffRoot.childCount - 1; i >= 0; i--)
			Destroy(_staffRoot.GetChild(i).gameObject);
		var staff = new Figure("StaffParts");
		var top = staff.Joint("Top", -1);
		ExplorerFigure.Staff(staff, top, level);
		FigureBuilder.Build(staff, _staffRoot);
	}

	public float Dowse { get; set; }
	/// <summary>Sträcker armen en kort stund.</summary>
	public void Tap() => _tap = 0f;
	public void Stumble() => _stumble = 0f;

	public Vector3 BackpackPoint => transform.TransformPoint(new Vector3(0f, 1.36f, -0.26f));

	// Närheten (Dowse) syns i stafftoppens glöd och i hur armen darrar.
	void UpdateDowse(ref Quaternion armR)
	{
		if (_tap >= 0f)
		{
			// The tap lasts 0.38 s. The Sin(_tap·π) weight rises from 0 to 1 and back, so the arm
			// reaches out and returns.
			_tap += Time.deltaTime / 0.38f;
			if (_tap >= 1f) _tap = -1f;
			else armR = Quaternion.Slerp(armR, Quaternion.Euler(-72, 0, -12),
				Mathf.Sin(_tap * Mathf.PI));
		}
		float d = Mathf.Clamp01(Dowse);
		if (d > 0.01f && _staffRoot != null)
		{
			if (_dowseGlow == null)
			{
				// One glow material is created once and shared by every avatar. The glow sphere is
				// created on the first frame that Dowse goes above 0.01.
				if (_dowseMat == null) _dowseMat = Look.Glow(Palette.YellowLight, 2.2f);
				_dowseGlow = Prim(PrimitiveType.Sphere, _staffRoot, new Vector3(0, 0.9f, 0), Vector3.one * 0.12f, _dowseMat);
				Destroy(_dowseGlow.GetComponent<Collider>());
			}
			if (!_dowseGlow.gameObject.activeSelf) _dowseGlow.gameObject.SetActive(true);
			// The pulse speeds up with nearness: 6 rad/s at Dowse 0 and 16 rad/s at Dowse 1.
			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (6f + 10f * d));
			// At d = 1 the scale swings between 0.20 and 0.24. At d = 0.5 it is 0.14 to 0.16.
			_dowseGlow.localScale = Vector3.one * (0.08f + 0.12f * d + 0.04f * pulse * d);
			// The arm tremor is multiplied onto the rotation after any tap blend, so the arm can
			// shake while it is extended.
			armR = armR * Quaternion.Euler(
				Mathf.Sin(Time.time * 23f) * 3.5f * d, 0,
				Mathf.Cos(Time.time * 17f) * 2f * d);
		}
		else if (_dowseGlow != null && _dowseGlow.gameObject.activeSelf)
			_dowseGlow.gameObject.SetActive(false);
	}

	/// <summary>Stafftoppen i världen.</summary>
	public Vector3 StaffTip =>
		_staffRoot != null ? _staffRoot.TransformPoint(new Vector3(0, 0.85f, 0)) : transform.position + Vector3.up * 2f;

	static readonly Dictionary<string, Mesh> _rboxes = new Dictionary<string, Mesh>();
	public static Transform RBox(Transform parent, Vector3 pos, Vector3 size, float r, Material mat)
	{
		var go = new GameObject("RBox");
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		go.AddComponent<MeshFilter>().sharedMesh = RoundedBox(size, r);
		go.AddComponent<MeshRenderer>().sharedMaterial = mat;
		return go.transform;
	}
	public static Mesh RoundedBox(Vector3 size, float r, int seg = 3)
	{
		// The radius is kept just under half the smallest side so the flat middle never turns
		// negative. For example, size (1, 0.4, 2) with r = 0.5 gives r = 0.199.
		r = Mathf.Min(r, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.5f - 0.001f);
		// Sizes are rounded to three decimals in the key. Boxes that differ by less than that
		// share one cached mesh.
		string key = $"{size.x:0.###}|{size.y:0.###}|{size.z:0.###}|{r:0.###}|{seg}";
		// The null test catches cached meshes that Unity has already destroyed; those are rebuilt.
		if (_rboxes.TryGetValue(key, out var m) && m != null) return m;

		var half = size * 0.5f;
		// Per axel: rutnätets koordinater längs sidan, med rundade kanter i båda ändar.
		float[] Axis(float half)
		{
			var list = new List<float>();
			// Each axis gets 2·(seg+1) coordinates, 8 when seg = 3. The first half is a
			// quarter-circle of spacing near -half, and the second half mirrors it near +half.
			for (int i = 0; i <= seg; i++) list.Add(-half + r - r * Mathf.Cos(i / (float)seg * Mathf.PI / 2f));
			for (int j = seg; j >= 0; j--) list.Add(half - r + r * Mathf.Cos(j / (float)seg * Mathf.PI / 2f));
			return list.ToArray();
		}
		var axes = new[] { Axis(half.x), Axis(half.y), Axis(half.z) };

		var verts = new List<Vector3>();
		var normals = new List<Vector3>();
		var uvs = new List<Vector2>();
		var tris = new List<int>();

		for (int d = 0; d < 6; d++)
		{
			// Faces are taken in pairs, +axis then -axis. Axes a and b are the next two axes in
			// cyclic order.
			int u = d / 2;                          // den fasta axeln
			float sign = (d % 2 == 0) ? 1f : -1f;
			int a = (u + 1) % 3, b = (u + 2) % 3;
			var A = axes[a]; var B = axes[b];
			int baseI = verts.Count;
			for (int j = 0; j < B.Length; j++)
				for (int i = 0; i < A.Length; i++)
				{
					var p = Vector3.zero;
					// A grid point on the plain box face is pulled onto the rounded surface. The
					// code finds its nearest point on the inner core, which is shrunk by r, and
					// pushes out from it by r along the direction between them.
					p[u] = sign * half[u]; p[a] = A[i]; p[b] = B[j];
					// Kärnan: den inre lådans närmaste punkt.
					var core = new Vector3(
						Mathf.Clamp(p.x, -half.x + r, half.x - r),
						Mathf.Clamp(p.y, -half.y + r, half.y - r),
						Mathf.Clamp(p.z, -half.z + r, half.z - r));
					var dir = p - core;
					// Platta delar pekar rakt ut längs sidans axel.
					Vector3 n;
					// Points in the flat middle of a face sit on the core itself, so the face axis
					// is used as their normal.
					if (dir.sqrMagnitude < 1e-10f) { n = Vector3.zero; n[u] = sign; }
					else n = dir.normalized;
					var v = core + n * r;
					verts.Add(v); normals.Add(n);
					// The UV is the vertex position on the face's two axes, so the texture scale
					// follows world size.
					uvs.Add(new Vector2(v[a], v[b]));   // planar projektion
				}
			int rowL = A.Length;
			for (int j = 0; j < B.Length - 1; j++)
				for (int i = 0; i < rowL - 1; i++)
				{
					// The four corners of one grid cell: i advances along A and j along B.
					int i00 = baseI + j * rowL + i, i10 = i00 + 1, i01 = i00 + rowL, i11 = i01 + 1;
					// Trianglarna vänds så att framsidan följer normalen.
					bool along = !(Vector3.Dot(Vector3.Cross(verts[i01] - verts[i00], verts[i10] - verts[i00]), normals[i00] + normals[i11]) < 0);
					if (along)
					{
						tris.Add(i00); tris.Add(i01); tris.Add(i10);
						tris.Add(i10); tris.Add(i01); tris.Add(i11);
					}
					else
					{
						tris.Add(i00); tris.Add(i10); tris.Add(i01);
						tris.Add(i10); tris.Add(i11); tris.Add(i01);
					}
				}
		}

		var mesh = new Mesh { name = "RoundedBox" };
		mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
		mesh.SetTriangles(tris, 0);
		mesh.RecalculateBounds(); mesh.RecalculateTangents();
		// With seg = 3 the mesh holds 6 faces × 64 vertices = 384 vertices.
		return _rboxes[key] = mesh;
	}

	static Transform Cube(Transform parent, Vector3 pos, Vector3 scale, Material mat, bool relative = false)
	{
		return Prim(PrimitiveType.Cube, parent, pos, scale, mat);
	}
	// Billiga grundformer: en delad modell per typ.
	static readonly Dictionary<PrimitiveType, Mesh> _primMeshes = new Dictionary<PrimitiveType, Mesh>();
	static Mesh PrimMesh(PrimitiveType type)
	{
		// Each primitive type is built once. Every later Prim of that type shares the mesh, and a
		// destroyed cached mesh is rebuilt.
		if (_primMeshes.TryGetValue(type, out var m) && m != null) return m;
		switch (type)
		{
			case PrimitiveType.Capsule:
			{
				// The profile is two quarter-circles of radius 0.5 centred at y = ±0.5, 9 points
				// each, so the capsule spans y -1..1.
				var pts = new List<Vector2>();
				for (int i = 0; i <= 8; i++)
				{
					float a = Mathf.Lerp(-90f, 0f, i / 8f) * Mathf.Deg2Rad;
					pts.Add(new Vector2(0.5f * Mathf.Cos(a), -0.5f + 0.5f * Mathf.Sin(a)));
				}
				for (int i = 0; i <= 8; i++)
				{
					float a = Mathf.Lerp(0f, 90f, i / 8f) * Mathf.Deg2Rad;
					pts.Add(new Vector2(0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
				}
				return _primMeshes[type] = PlaceModels.Lathe(pts.ToArray(), 16, false);
			}
			case PrimitiveType.Cylinder:
			{
				// The radius is 0.5 and the height runs from -1 to 1. Each rim corner is listed
				// twice.
				var pts = new[] { new Vector2(0,-1f), new Vector2(.5f,-1f), new Vector2(.5f,-1f), new Vector2(.5f,1f), new Vector2(.5f,1f), new Vector2(0,1f) };
				return _primMeshes[type] = PlaceModels.Lathe(pts, 20, false);
			}
			default:
			{
				// Övriga typer: Unitys inbyggda modell.
				var go = GameObject.CreatePrimitive(type);
				// Only the mesh is kept. The temporary primitive object is removed right away.
				m = go.GetComponent<MeshFilter>().sharedMesh;
				Object.DestroyImmediate(go);
				return _primMeshes[type] = m;
			}
		}
	}
	public static Transform Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, Vector3 euler = default)
	{
		// No collider is added, only a filter and a renderer.
		var go = new GameObject(type.ToString());
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		go.transform.localScale = scale;
		go.transform.localRotation = Quaternion.Euler(euler);
		go.AddComponent<MeshFilter>().sharedMesh = PrimMesh(type);
		go.AddComponent<MeshRenderer>().sharedMaterial = mat;
		return go.transform;
	}

	void Update()
	{
		// Vatten: en raycast nedåt var 0,2 sekund räcker.
		if (Time.time > _nextWater)
		{
			// The water test runs every 0.2 s, not every frame.
			_nextWater = Time.time + 0.2f;
			// The parent's position is used because this transform itself is lowered while
			// swimming. Casting from the sunken position would change the result.
			Vector3 at = transform.parent != null ? transform.parent.position : transform.position;
			// Only layer 27 counts, and trigger colliders are skipped. The ray starts 3 units
			// above and reaches 3 units below.
			Swimming = !OnDeck && !Underworld.Active &&
				Physics.Raycast(at + Vector3.up * 3f, Vector3.down, 6f, 1 << 27, QueryTriggerInteraction.Ignore);
		}
		// The weight moves at 2.5 per second, so a full change takes 0.4 s. Being in a boat holds
		// it at 0.
		_swim = Mathf.MoveTowards(_swim, Swimming && !InBoat ? 1f : 0, Time.deltaTime * 2.5f);

		// The walk switches to its swim mode only once the blend is past half.
		_pose.Walk(Time.deltaTime, Speed, _swim > 0.5f);
		float amp = _pose.Amp;
		_phase = _pose.Phase;

		var legL = FigureBuilder.Q(_pose.LegL); var legR = FigureBuilder.Q(_pose.LegR);
		var armL = FigureBuilder.Q(_pose.ArmL); var armR = FigureBuilder.Q(_pose.ArmR);

		// Simrörelse.
		float bodyY = _pose.BodyY;
		if (_swim > 0.001f)
		{
			// Minsta utslag även när man står still i vattnet.
			float ga = Mathf.Max(amp, 0.35f);
			// Legs and the left arm kick with the walk phase. The right arm stays mostly still,
			// forward.
			float a = Mathf.Sin(_phase), b = Mathf.Cos(_phase);
			legL = Quaternion.Slerp(legL, Quaternion.Euler(25 + a * 30 * ga, 0, -10 - b * 12 * ga), _swim);
			legR = Quaternion.Slerp(legR, Quaternion.Euler(25 + a * 30 * ga, 0, 10 + b * 12 * ga), _swim);
			armL = Quaternion.Slerp(armL, Quaternion.Euler(-115 + a * 45 * ga, 0, -25 - b * 30 * ga), _swim);
			armR = Quaternion.Slerp(armR, Quaternion.Euler(-92 + a * 6 * ga, 0, 4), _swim);
			bodyY = Mathf.Lerp(bodyY, 1.12f + a * 0.03f, _swim);
		}
		// Att sitta: benen fram, armarna framför kroppen.
		_sit = Mathf.MoveTowards(_sit, (Sit || (Swimming && InBoat)) ? 1f : 0f, Time.deltaTime * 3f);
		if (_sit > 0.001f)
		{
			legL = Quaternion.Slerp(legL, Quaternion.Euler(-86, 0, -4), _sit);
			legR = Quaternion.Slerp(legR, Quaternion.Euler(-86, 0, 4), _sit);
			armL = Quaternion.Slerp(armL, Quaternion.Euler(-35, 0, 6), _sit);
			armR = Quaternion.Slerp(armR, Quaternion.Euler(-30, 0, -4), _sit);
			bodyY = Mathf.Lerp(bodyY, 1.12f + Mathf.Sin(Time.time * 1.6f) * 0.006f, _sit);
		}

		// Staven bara när man varken simmar eller sitter.
		if (_swim < 0.5f && _sit < 0.5f)
			UpdateDowse(ref armR);

		// I båten utan att ro: armen vilar.
		if (InBoat && Swimming && !Rowing)
		{
			// In a boat on water, these rotations replace the arm poses outright instead of
			// blending with them.
			armR = Quaternion.Euler(-20, 0, -15);
		}
		else if (InBoat && Swimming)
		{
			// Årtagen — takten följer farten.
			float oar = Mathf.Sin(Time.time * (2f + Speed * 0.8f));
			// The stroke rate is 2 + 0.8·Speed rad/s. At Speed 5 that is 6 rad/s, about one stroke
			// per 1.05 s.
			armR = Quaternion.Euler(-55 + oar * 35, 0, -25);
			armL = Quaternion.Euler(-50 + oar * 30, 0, 20);
		}

		// Life gets the final body height and both weights, so breathing, the neck, the eyes and
		// the pack follow the blended pose.
		_pose.Life(Time.deltaTime, Time.time, bodyY, _swim, _sit);
		_body.localScale = FigureBuilder.V(_pose.BodyScale);
		_body.localRotation = FigureBuilder.Q(_pose.BodyRot);
		if (_neck != null)
		{
			_neck.localRotation = FigureBuilder.Q(_pose.NeckRot);
			_neck.localPosition = FigureBuilder.V(_pose.NeckPos);
		}
		if (_eyeL != null)
		{
			// Eye height scales with EyeOpen, so blinking flattens the eyes.
			Vector3 es = new Vector3(0.06f, 0.075f * _pose.EyeOpen, 0.03f); _eyeL.localScale = es; _eyeR.localScale = es;
		}
		if (_pack != null)
		{
			_pack.localPosition = FigureBuilder.V(_pose.PackPos);
			_pack.localRotation = FigureBuilder.Q(_pose.PackRot);
		}

		_legL.localRotation = legL;
		_legR.localRotation = legR;
		_armL.localRotation = armL;
		_armR.localRotation = armR;
		_body.localPosition = new Vector3(0, bodyY, 0);
		// Sänks ner i vattnet när man simmar och när man sitter.
		transform.localPosition = new Vector3(0,
			-1.25f * _swim + (Mathf.Sin(_phase*0.5f)*0.04f*_swim) - 0.36f * _sit, 0);
		// Snubbel: en kort tippning framåt.
		float stumbleY = 0f;
		if (_stumble >= 0f)
		{
			// A stumble lasts 0.9 s and tips the figure forward by up to 40° at its midpoint.
			_stumble += Time.deltaTime / 0.9f;
			if (_stumble >= 1f) _stumble = -1f;
			else stumbleY = Mathf.Sin(_stumble * Mathf.PI) * 40f;
		}
		// Swimming adds a constant 28° lean that the stumble is added on top of.
		transform.localRotation = Quaternion.Euler(28f * _swim + stumbleY, 0, 0);

		// Ringar på vattnet kring simmaren.
		if (_ripple != null)
		{
			bool rip = _swim > 0.5f;
			if (_ripple.gameObject.activeSelf != rip) _ripple.gameObject.SetActive(rip);
			if (rip)
			{
				// The ripple ring breathes with the stroke phase and widens with walk amplitude,
				// from 1.1 up to about 1.5 at full amplitude.
				float spread = 1.1f + Mathf.Sin(_phase) * 0.12f + amp * 0.3f;
				_ripple.localScale = new Vector3(spread, 1f, spread);
			}
		}
	}
}
