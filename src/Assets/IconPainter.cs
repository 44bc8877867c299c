/*
 * Paints square icon textures in memory. A painter holds one row-major Color buffer of size × size
 * pixels. Each shape method turns its shape into a signed-distance function and passes it to Fill,
 * which samples every pixel centre and composites the shape colour onto the buffer through Blend.
 * Methods return the painter so calls chain, and later calls draw over earlier ones, so call order
 * sets the stacking. ToTexture or ToSprite copies the buffer out at the end.
 */
using UnityEngine;

namespace VesperMod.Assets
{
    /// <summary>Icon texture painter. Shapes antialias with an analytic signed distance in
    /// pixel units, then alpha-composite per pixel.</summary>
    internal sealed class IconPainter
    {
        private readonly int _size;
        /// <summary>
        /// Row-major pixels at index y * _size + x, with y = 0 as the bottom row, which is the
        /// order Texture2D.SetPixels expects.
        /// </summary>
        private readonly Color[] _px;

        internal IconPainter(int size = 128)
        {
            _size = size; _px = new Color[size * size];
        }

        internal IconPainter Gradient(Color bottom, Color top)
        {
            for (var y = 0; y < _size; y++)
            {
                // Row 0 gets exactly bottom and row _size - 1 gets exactly top; with 128 pixels,
                // row 64 lies 64/127, about 50.4%, of the way to top.
                var c = Color.Lerp(bottom, top, y / (float)(_size - 1));
                for (var x = 0; x < _size; x++) _px[y * _size + x] = c;
            }
            return this;
        }

        // sdf is in unit texture coordinates (0-1); _size converts to pixels for the antialias band
        private IconPainter Fill(System.Func<float, float, float> sdf, Color c)
        {
            var invW = 1f / _size;
            for (var y = 0; y < _size; y++)
                for (var x = 0; x < _size; x++)
                {
                    // Coverage is linear across one pixel. A distance of -0.5 or less is fully
                    // covered and 0.5 or more leaves the pixel untouched. A pixel centre exactly
                    // on the edge (d = 0) gets coverage 0.5.
                    var d = sdf((x + 0.5f) * invW, (y + 0.5f) * invW) * _size;
                    Blend(x, y, c, Mathf.Clamp01(0.5f - d));
                }
            return this;
        }

        internal IconPainter Circle(float cx, float cy, float r, Color c) =>
            Fill((x, y) => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r, c);

        /// <summary>
        /// The band has total width `width`, centred on radius r: distance from the circle minus
        /// half the width.
        /// </summary>
        internal IconPainter Ring(float cx, float cy, float r, float width, Color c) =>
            Fill((x, y) => Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - width * 0.5f, c);

        internal IconPainter EllipseRing(float cx, float cy, float rx, float ry, float width, Color c) =>
            Fill((x, y) =>
            {
                // The normalized radius minus one is scaled by the smaller radius. The band is
                // exact when rx equals ry and only approximate for a stretched ellipse.
                var dx = (x - cx) / rx; var dy = (y - cy) / ry;
                return Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 1f) * Mathf.Min(rx, ry) - width * 0.5f;
            }, c);

        internal IconPainter Line(float x0, float y0, float x1, float y1, float width, Color c) =>
            Fill((x, y) =>
            {
                var p = new Vector2(x, y); var a = new Vector2(x0, y0); var b = new Vector2(x1, y1) - a;
                // t projects the point onto the segment and clamps at the ends, which gives round
                // caps. The Max keeps a zero-length segment from dividing by zero, so it draws a
                // dot.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(b.sqrMagnitude, 1e-6f));
                return (p - (a + b * t)).magnitude - width * 0.5f;
            }, c);

        internal IconPainter Spindle(float cx, float cy, float halfWidth, float halfHeight, Color c) =>
            Fill((x, y) =>
            {
                // The zero set is a rhombus with corners at cx ± halfWidth and cy ± halfHeight.
                var nd = Mathf.Abs(x - cx) / halfWidth + Mathf.Abs(y - cy) / halfHeight - 1f;
                return nd * halfWidth; // approximate distance, exact at the axes
            }, c);

        private void Blend(int x, int y, Color c, float coverage)
        {
            // Zero coverage leaves the pixel exactly as it was.
            if (coverage <= 0f) return;
            var a = Mathf.Clamp01(c.a * coverage);
            var i = y * _size + x;
            var d = _px[i];
            // Straight-alpha "over" compositing. For example, red at alpha 0.5 over opaque blue
            // gives outA = 0.5 + 1 × 0.5 = 1 and a result of (0.5, 0, 0.5, 1).
            var outA = a + d.a * (1f - a);
            if (outA <= 0f) { _px[i] = Color.clear; return; }
            _px[i] = new Color(
                (c.r * a + d.r * d.a * (1f - a)) / outA,
                (c.g * a + d.g * d.a * (1f - a)) / outA,
                (c.b * a + d.b * d.a * (1f - a)) / outA,
                outA);
        }

        internal Texture2D ToTexture(string name)
        {
            var tex = new Texture2D(_size, _size, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(_px);
            // Uploads without mipmaps and keeps the texture readable.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>Sprite with pivot 0.5, at one pixel per unit of the texture size unless
        /// a pixels-per-unit value is given.</summary>
        internal Sprite ToSprite(string name) => ToSprite(name, _size);

        /// <summary>
        /// A pixelsPerUnit equal to _size makes the sprite one world unit across.
        /// </summary>
        internal Sprite ToSprite(string name, float pixelsPerUnit) =>
            Sprite.Create(ToTexture(name), new Rect(0, 0, _size, _size), new Vector2(0.5f, 0.5f), pixelsPerUnit);

        // A closed ring of segments on the circle of the given radius, in unit-texture coordinates
        internal IconPainter PolygonOutline(float cx, float cy, float radius, int sides, float width, Color c)
        {
            for (var i = 0; i < sides; i++)
            {
                // The first vertex sits straight above the centre at π/2, and the rest follow
                // counter-clockwise; sides = 4 gives a diamond. Each edge is its own Line pass, so
                // a translucent colour composites twice where edges meet.
                var a = Mathf.PI / 2 + i * 2f * Mathf.PI / sides;
                var b = a + 2f * Mathf.PI / sides;
                Line(cx + Mathf.Cos(a) * radius, cy + Mathf.Sin(a) * radius,
                     cx + Mathf.Cos(b) * radius, cy + Mathf.Sin(b) * radius, width, c);
            }
            return this;
        }
    }
}
