using System.IO;
using UnityEngine;

namespace VesperMod.Assets
{
    /// <summary>
    /// Purple void motifs drawn on a dark gradient background: rings around a core for PASSIVE,
    /// a beam from an orb for EXPEND, an implosion's convergence lines around a core for DIALATE,
    /// and stand-ins in the same style for the rest.
    ///
    /// Drawn icons may be replaced by embedded PNG resources named
    /// VesperMod.Assets.Icons.&lt;NAME&gt;.png, which are used instead when present.
    /// </summary>
    internal static class VesperIcons
    {
        internal static Texture2D Portrait;

        /// <summary>Name of the embedded VESPER portrait artwork.</summary>
        internal const string PortraitResource = "VESPERICON.POLISHED";

        internal static Sprite Passive, Expend, Dialate, Tunnel, Forcefeed, Feast, FractalAffinity;

        /// <summary>Pieces this mod draws itself rather than taking from the game — parent them on
        /// something the game builds anyway.</summary>
        internal static Sprite HexMarker;

        /// <summary>
        /// Every icon is 128 pixels square over the same bottom-to-top purple gradient.
        /// </summary>
        private static IconPainter Bg() => new IconPainter(128).Gradient(BgBottom, BgTop);

        /// <summary>
        /// Drawn icons are all built first; supplied PNGs then replace them, so each slot always
        /// ends with a sprite.
        /// </summary>
        internal static void Init()
        {
            // ----- portrait -----
            Portrait = Bg()
                .Spindle(0.28f, 0.36f, 0.06f, 0.28f, Orb)
                .Spindle(0.72f, 0.36f, 0.06f, 0.28f, Orb)
                .Spindle(0.50f, 0.32f, 0.07f, 0.30f, Orb)
                .EllipseRing(0.50f, 0.63f, 0.20f, 0.05f, 0.03f, Grey)
                .EllipseRing(0.50f, 0.56f, 0.16f, 0.04f, 0.03f, Grey)
                .Circle     (0.50f, 0.76f, 0.13f, Orb)
                .Ring       (0.50f, 0.76f, 0.13f, 0.02f, Glow)
                .ToTexture("texVesperPortrait");

            Passive = Bg()
                .Ring(0.50f, 0.50f, 0.36f, 0.04f, Glow) // outer effect field
                .Ring(0.50f, 0.50f, 0.24f, 0.04f, Grey) // the two damage strata
                .Ring(0.50f, 0.50f, 0.12f, 0.04f, Glow)
                .Circle(0.50f, 0.50f, 0.05f, Hot)       // shared core
                .ToSprite("texVesperPassiveIcon");

            Expend = Bg()
                .Line(0.22f, 0.30f, 0.98f, 0.82f, 0.09f, new Color(Glow.r, Glow.g, Glow.b, 0.6f))
                .Line(0.22f, 0.30f, 0.98f, 0.82f, 0.035f, Hot)
                .Circle(0.24f, 0.30f, 0.15f, Orb)
                .Ring  (0.24f, 0.30f, 0.15f, 0.025f, Glow)
                .ToSprite("texVesperExpendIcon");

            Dialate = Bg()
                .Circle(0.5f, 0.5f, 0.30f, new Color(Glow.r, Glow.g, Glow.b, 0.35f))
                .Ring(0.5f, 0.5f, 0.30f, 0.03f, Glow)
                .Ring(0.5f, 0.5f, 0.18f, 0.03f, Grey)
                .Line(0.50f, 0.06f, 0.50f, 0.26f, 0.035f, Grey)
                .Line(0.50f, 0.74f, 0.50f, 0.94f, 0.035f, Grey)
                .Line(0.06f, 0.50f, 0.26f, 0.50f, 0.035f, Grey)
                .Line(0.74f, 0.50f, 0.94f, 0.50f, 0.035f, Grey)
                .Circle(0.5f, 0.5f, 0.07f, Hot)              // the imploding core
                .ToSprite("texVesperDialateIcon");

            Tunnel = Bg()
                .Ring(0.25f, 0.30f, 0.14f, 0.03f, new Color(Grey.r, Grey.g, Grey.b, 0.5f)) // echo at origin
                .Line(0.33f, 0.40f, 0.40f, 0.48f, 0.03f, Glow)                            // dash arc
                .Line(0.47f, 0.55f, 0.54f, 0.63f, 0.03f, Glow)
                .Circle(0.72f, 0.72f, 0.15f, Orb)            // destination rift
                .Ring  (0.72f, 0.72f, 0.15f, 0.03f, Glow)
                .ToSprite("texVesperTunnelIcon");

            Forcefeed = Bg()
                .Circle(0.5f, 0.5f, 0.40f, new Color(0f, 0f, 0f, 0.55f))   // the arena
                .Ring  (0.5f, 0.5f, 0.40f, 0.02f, Glow)
                .Ring  (0.5f, 0.5f, 0.27f, 0.02f, Glow)
                .Line(0.12f, 0.12f, 0.30f, 0.30f, 0.04f, Hot)              // braces framing it
                .Line(0.88f, 0.12f, 0.70f, 0.30f, 0.04f, Hot)
                .Line(0.12f, 0.88f, 0.30f, 0.70f, 0.04f, Hot)
                .Line(0.88f, 0.88f, 0.70f, 0.70f, 0.04f, Hot)
                .Circle(0.5f, 0.5f, 0.12f, Orb)              // the thing being fed
                .Ring  (0.5f, 0.5f, 0.12f, 0.02f, Hot)
                .ToSprite("texVesperForcefeedIcon");

            FractalAffinity = Bg()
                .Circle(0.5f, 0.5f, 0.30f, Orb)
                .Ring  (0.5f, 0.5f, 0.30f, 0.04f, Glow)
                .Line(0.50f, 0.06f, 0.50f, 0.20f, 0.04f, Hot)
                .Line(0.50f, 0.80f, 0.50f, 0.94f, 0.04f, Hot)
                .Line(0.06f, 0.50f, 0.20f, 0.50f, 0.04f, Hot)
                .Line(0.80f, 0.50f, 0.94f, 0.50f, 0.04f, Hot)
                .ToSprite("texVesperFractalAffinityIcon");
            // FEAST: a void orb ringed in green around a heal cross.
            Feast = Bg()
                .Circle(0.5f, 0.5f, 0.25f, Orb)
                .Ring  (0.5f, 0.5f, 0.25f, 0.04f, new Color(0.50f, 1.00f, 0.60f))
                .Line(0.50f, 0.38f, 0.50f, 0.62f, 0.06f, new Color(0.50f, 1.00f, 0.60f))
                .Line(0.38f, 0.50f, 0.62f, 0.50f, 0.06f, new Color(0.50f, 1.00f, 0.60f))
                .ToSprite("texVesperFeastIcon");

            // The hover marker: two hexagon outlines, the outer one solid, the inner one ghosted.
            HexMarker = new IconPainter(128)
                .PolygonOutline(0.5f, 0.5f, 0.44f, 6, 0.055f, Color.white)
                .PolygonOutline(0.5f, 0.5f, 0.33f, 6, 0.020f, new Color(1f, 1f, 1f, 0.55f))
                .ToSprite("texVesperHexMarker", 177.77777f);

            // ----- supplied art takes over where it exists -----
            Portrait    = SuppliedTexture(PortraitResource, "texVesperPortrait") ?? Portrait;
            Expend      = Supplied("EXPEND",      Expend);
            Dialate     = Supplied("DIALATE",     Dialate);
            Tunnel      = Supplied("TUNNEL",      Tunnel);
            Forcefeed   = Supplied("FORCEFEED",   Forcefeed);
            // Resource names need not match the field names; PASSIVE is read from Entropy.png and
            // FRACTAL AFFINITY from Voidtouched.png.
            Passive     = Supplied("Entropy",     Passive);
            // Feast and HexMarker have no supplied override and always use the drawn art.
            FractalAffinity = Supplied("Voidtouched", FractalAffinity);
        }

        /// <summary>Supplied icon art that was actually applied. The startup log reports this; a
        /// placeholder icon is otherwise indistinguishable from the real art.</summary>
        internal static int SuppliedLoaded { get; private set; }

        /// <summary>
        /// An embedded PNG turned into a sprite one unit across, or the drawn fallback when there
        /// is none.
        /// </summary>
        private static Sprite Supplied(string name, Sprite fallback)
        {
            Texture2D tex = SuppliedTexture(name, "texVesper" + name + "Icon");
            return tex
                ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width)
                : fallback;
        }

        /// <summary>
        /// Supplied art is optional: if it can't be read, say why and keep the drawn stand-in
        /// rather than going without an icon.
        /// </summary>
        private static Texture2D SuppliedTexture(string name, string textureName)
        {
            string resourceName = "VesperMod.Assets.Icons." + name + ".png";
            try
            {
                using (Stream s = typeof(VesperIcons).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (s == null)
                    {
                        // A missing resource goes through the same catch as a bad one, so it is
                        // logged and the placeholder kept.
                        throw new FileNotFoundException(resourceName);
                    }

                    byte[] bytes = new byte[s.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than requested, so it loops until the
                    // buffer is full.
                    while (read < bytes.Length)
                    {
                        read += s.Read(bytes, read, bytes.Length - read);
                    }

                    // The 2×2 size is replaced by LoadImage with the PNG's real dimensions.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = textureName,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    if (!ImageConversion.LoadImage(tex, bytes))
                    {
                        throw new System.Exception("not a readable PNG");
                    }
                    // Counted only after a successful decode, so SuppliedLoaded reflects art
                    // actually applied.
                    SuppliedLoaded++;
                    return tex;
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("Icon " + name + " could not be loaded (" + e.Message + "); using the placeholder.");
                return null;
            }
        }

        private static readonly Color BgBottom = new Color(0.06f, 0.02f, 0.09f);
        private static readonly Color BgTop = new Color(0.28f, 0.1f, 0.38f);
        private static readonly Color Orb = new Color(0.03f, 0.02f, 0.05f);
        private static readonly Color Grey = new Color(0.8f, 0.8f, 0.83f);
        private static readonly Color Glow = new Color(0.8f, 0.45f, 1f);
        private static readonly Color Hot = new Color(1f, 0.85f, 1f);
    }
}
