// Stand-in for Unity's TextCore glyph types (UnityEngine.TextCore) and TextMesh Pro (TMPro): sprite
// assets with their glyph and character tables, their sheet and material, fallback assets and name
// lookup; the settings' default sprite asset; and TMP's input field, focused as the legacy one is.
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    /// <summary>A glyph's rectangle in its atlas, in pixels.</summary>
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>A glyph's size and placement on the line.</summary>
    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    /// <summary>A glyph: where it sits in which atlas, its metrics and scale.</summary>
    public class Glyph : Il2CppSystem.Object
    {
        private uint _index;
        private GlyphMetrics _metrics;
        private GlyphRect _glyphRect;
        private float _scale = 1f;
        private int _atlasIndex;

        public Glyph() { }
        public Glyph(IntPtr pointer) : base(pointer) { }

        private Glyph Own => Self as Glyph ?? this;

        public uint index { get => Own._index; set => Own._index = value; }
        public GlyphMetrics metrics { get => Own._metrics; set => Own._metrics = value; }
        public GlyphRect glyphRect { get => Own._glyphRect; set => Own._glyphRect = value; }
        public float scale { get => Own._scale; set => Own._scale = value; }
        public int atlasIndex { get => Own._atlasIndex; set => Own._atlasIndex = value; }
    }
}

namespace TMPro
{
    using Il2CppSystem.Collections.Generic;
    using UnityEngine;
    using UnityEngine.TextCore;

    /// <summary>A glyph of a sprite asset.</summary>
    public class TMP_SpriteGlyph : Glyph
    {
        public TMP_SpriteGlyph() { }
        public TMP_SpriteGlyph(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A sprite of a sprite asset: found in text by its name or its character.</summary>
    public class TMP_SpriteCharacter : Il2CppSystem.Object
    {
        private string _name;
        private Glyph _glyph;
        private uint _glyphIndex;
        private float _scale = 1f;

        public TMP_SpriteCharacter() { }
        public TMP_SpriteCharacter(IntPtr pointer) : base(pointer) { }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            _glyph = glyph;
            _glyphIndex = glyph?.index ?? 0;
        }

        private TMP_SpriteCharacter Own => Self as TMP_SpriteCharacter ?? this;

        public string name { get => Own._name; set => Own._name = value; }
        public Glyph glyph { get => Own._glyph; set => Own._glyph = value; }
        public uint glyphIndex { get => Own._glyphIndex; set => Own._glyphIndex = value; }
        public float scale { get => Own._scale; set => Own._scale = value; }
    }

    /// <summary>
    /// A sprite asset: a sheet, the material showing it, its glyphs and characters, and the
    /// assets searched when a name is not in this one.
    /// </summary>
    public class TMP_SpriteAsset : ScriptableObject
    {
        private Texture _spriteSheet;
        private Material _material;
        private List<TMP_SpriteCharacter> _characters;
        private List<TMP_SpriteGlyph> _glyphs;
        private List<TMP_SpriteAsset> _fallbacks;
        private string _version;
        private System.Collections.Generic.Dictionary<string, int> _byName;

        public TMP_SpriteAsset() { }
        public TMP_SpriteAsset(IntPtr pointer) : base(pointer) { }

        private TMP_SpriteAsset Own => Self as TMP_SpriteAsset ?? this;

        public Texture spriteSheet { get => Own._spriteSheet; set => Own._spriteSheet = value; }
        public Material material { get => Own._material; set => Own._material = value; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get => Own._characters; set => Own._characters = value; }
        public List<TMP_SpriteGlyph> spriteGlyphTable { get => Own._glyphs; set => Own._glyphs = value; }
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get => Own._fallbacks; set => Own._fallbacks = value; }
        public string m_Version { get => Own._version; set => Own._version = value; }

        /// <summary>
        /// Rebuilds the name lookup from the character table and gives each character the glyph of
        /// its glyph index.
        /// </summary>
        public void UpdateLookupTables()
        {
            var own = Own;
            own._byName = new System.Collections.Generic.Dictionary<string, int>();
            if (own._characters == null) return;
            for (int i = 0; i < own._characters.Count; i++)
            {
                var c = own._characters[i];
                if (c == null) continue;
                if (c.glyph == null && own._glyphs != null)
                    c.glyph = own._glyphs.FirstOrDefault(g => g != null && g.index == c.glyphIndex);
                if (c.name != null) own._byName.TryAdd(c.name, i);
            }
        }

        /// <summary>The index in the character table of the sprite with this name, or -1.</summary>
        public int GetSpriteIndexFromName(string name)
        {
            var own = Own;
            if (own._byName == null) own.UpdateLookupTables();
            return name != null && own._byName.TryGetValue(name, out var i) ? i : -1;
        }

        /// <summary>
        /// The asset holding a sprite of this name, this one or one of its fallbacks (depth first),
        /// with the sprite's index there; null and -1 when none has it.
        /// </summary>
        public static TMP_SpriteAsset SearchForSpriteByName(TMP_SpriteAsset asset, string name, out int index)
        {
            index = -1;
            if (asset == null) return null;
            var seen = new System.Collections.Generic.HashSet<IntPtr>();
            return Search(asset, name, seen, out index);
        }

        private static TMP_SpriteAsset Search(TMP_SpriteAsset asset, string name, System.Collections.Generic.HashSet<IntPtr> seen, out int index)
        {
            index = -1;
            if (asset == null || !seen.Add(asset.Pointer)) return null;
            index = asset.GetSpriteIndexFromName(name);
            if (index >= 0) return asset;
            if (asset.fallbackSpriteAssets != null)
                foreach (var f in asset.fallbackSpriteAssets)
                {
                    var found = Search(f, name, seen, out index);
                    if (found != null) return found;
                }
            index = -1;
            return null;
        }
    }

    /// <summary>TMP's settings: the sprite asset text uses by default.</summary>
    public static class TMP_Settings
    {
        private static TMP_SpriteAsset _defaultSpriteAsset;

        public static TMP_SpriteAsset defaultSpriteAsset
        {
            get => _defaultSpriteAsset != null ? _defaultSpriteAsset : null;
            set => _defaultSpriteAsset = value;
        }
    }

    /// <summary>TMP's text input field: focused as the legacy one is (the logic is Selectable's).</summary>
    public class TMP_InputField : Selectable
    {
        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }
    }
}
