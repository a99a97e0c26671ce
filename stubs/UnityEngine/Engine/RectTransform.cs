// Stands in for the Unity engine: RectTransform, with anchors, pivot, sizeDelta and the rect they give inside the parent.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 amin = new Vector2(0.5f, 0.5f), amax = new Vector2(0.5f, 0.5f), pv = new Vector2(0.5f, 0.5f), sd = new Vector2(100f, 100f), ap;

        public Vector2 anchorMin { get => amin; set => amin = value; }
        public Vector2 anchorMax { get => amax; set => amax = value; }
        public Vector2 pivot { get => pv; set => pv = value; }
        public Vector2 sizeDelta { get => sd; set => sd = value; }
        public Vector2 anchoredPosition { get => ap; set => ap = value; }

        Rect ParentRect => _parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, amax - amin) + sd;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent the pivot is placed from: the anchors, spread by the pivot.
        Vector2 AnchorRef { get { var pr = ParentRect; return pr.position + Vector2.Scale(pr.size, amin + Vector2.Scale(amax - amin, pv)); } }

        public override Vector3 localPosition
        {
            get { var r = AnchorRef + ap; return new Vector3(r.x, r.y, lp.z); }
            set { ap = new Vector2(value.x, value.y) - AnchorRef; lp.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => ap - Vector2.Scale(sd, pv);
            set { var d = value - offsetMin; sd -= d; ap += Vector2.Scale(d, Vector2.one - pv); }
        }
        public Vector2 offsetMax
        {
            get => ap + Vector2.Scale(sd, Vector2.one - pv);
            set { var d = value - offsetMax; sd += d; ap += Vector2.Scale(d, pv); }
        }

        public void GetWorldCorners(Vector3[] c)
        {
            // An array that is null or has fewer than four elements throws here, while Unity logs
            // an error and returns without filling it.
            var r = rect;
            c[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            c[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            c[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            c[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}
