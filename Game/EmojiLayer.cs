using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class EmojiLayer : BaseMeshEffect
{
    public readonly List<string> Names = new List<string>();
    readonly List<Rect> _rects = new List<Rect>();
    readonly List<Image> _images = new List<Image>();
    readonly List<UIVertex> _stream = new List<UIVertex>(), _keep = new List<UIVertex>();
    bool _dirty;

    public void Changed() { _dirty = true; graphic.SetVerticesDirty(); }

    // Inside the Text's own modifier chain so it only sees THIS text's quads. Any quad whose UVs
    // span nearly the whole texture is taken out of the mesh, and its rect is kept as the place
    // where the next emoji in Names is drawn.
    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive()) return;
        _stream.Clear(); _keep.Clear(); _rects.Clear();
        vh.GetUIVertexStream(_stream);
        bool hit = false;
        // Quads come as six vertices in the triangle stream; a trailing partial quad is left out
        // of both the scan and the kept mesh.
        for (int v = 0; v + 5 < _stream.Count; v += 6)
        {
            // UIVertex.uv0 is a Vector4 in this UnityEngine.UI version; .x/.y are the atlas coords.
            float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
            for (int k = 0; k < 6; k++)
            {
                var u = _stream[v + k].uv0;
                u0 = Mathf.Min(u0, u.x); u1 = Mathf.Max(u1, u.x);
                v0 = Mathf.Min(v0, u.y); v1 = Mathf.Max(v1, u.y);
            }
            // Only as many quads are taken as there are Names, so the k-th hit rect always pairs
            // with Names[k]; later full-texture quads stay in the mesh.
            if (u1 - u0 > 0.9f && v1 - v0 > 0.9f && _rects.Count < Names.Count)
            {
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (int k = 0; k < 6; k++)
                {
                    var q = _stream[v + k].position;
                    x0 = Mathf.Min(x0, q.x); y0 = Mathf.Min(y0, q.y);
                    x1 = Mathf.Max(x1, q.x); y1 = Mathf.Max(y1, q.y);
                }
                _rects.Add(new Rect(x0, y0, x1 - x0, y1 - y0));
                hit = true;
                continue;
            }
            for (int k = 0; k < 6; k++) _keep.Add(_stream[v + k]);
        }
        // When nothing matched, the mesh is left as built, so plain text costs no rebuild.
        if (hit)
        {
            vh.Clear();
            vh.AddUIVertexTriangleStream(_keep);
        }
        // Set on every pass, so LateUpdate re-places the images even when no quad matched and
        // stale ones must be hidden.
        _dirty = true;
    }

    // Placed in LateUpdate, outside the mesh rebuild, so the Image children never feed back into
    // this text's geometry.
    void LateUpdate()
    {
        if (!_dirty) return;
        _dirty = false;
        // Rects and Names can differ in count; only pairs that have both get an image, and the
        // rest are hidden below.
        int n = Mathf.Min(_rects.Count, Names.Count);
        for (int k = 0; k < n; k++)
        {
            // Images are pooled by index and only ever grown; surplus ones are deactivated, never
            // destroyed.
            if (k >= _images.Count)
            {
                var go = new GameObject("Emoji", typeof(RectTransform), typeof(Image));
                go.GetComponent<RectTransform>().SetParent(transform, false);
                var im = go.GetComponent<Image>();
                im.raycastTarget = false; im.preserveAspect = true;
                _images.Add(im);
            }
            var img = _images[k];
            img.gameObject.SetActive(true);
            img.sprite = Emoji.Sprite(Names[k]);
            var r = _rects[k];
            float s = Mathf.Max(r.width, r.height) * 1.0f;   // square, roughly em-sized
            var rt = img.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(s, s);
            var self = (RectTransform)transform;
            // Quad positions are relative to this text's pivot while the images anchor at its
            // centre. For a 200 x 40 rect with pivot (0, 1), off is (100, -20), which is
            // subtracted from the quad centre.
            var off = new Vector2((0.5f - self.pivot.x) * self.rect.width, (0.5f - self.pivot.y) * self.rect.height);
            rt.anchoredPosition = r.center - off;
        }
        for (int k = n; k < _images.Count; k++) _images[k].gameObject.SetActive(false);
    }
}
