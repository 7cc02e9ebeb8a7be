// Stand-in for the game's start-up: the one call that loads the game's assets, as the game does
// when it starts (its building types, technologies and the five civilizations' trees, unit stats,
// player colours, the input action asset, the default text sprite asset, the text table with the
// civilizations' and buildings' names, and the selected language), the skin registry
// last, whose waking tells that the game's data is there.
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace DiceKingdoms
{
    public static class GameBoot
    {
        /// <summary>Loads the game's assets.</summary>
        public static void Load()
        {
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            var table = ScriptableObject.CreateInstance<TextTable>();
            foreach (Civilization civilization in Enum.GetValues<Civilization>())
                table.Set("en", "civilization." + civilization + ".name", civilization.ToString().Replace('_', ' '));
            foreach (BuildingTypeName building in Enum.GetValues<BuildingTypeName>())
                table.Set("en", "building." + building + ".name", building.ToString());
            Assets.Add(table);
            TextTable.Current = table;

            BuildingTypes.Load();
            Technologies.Load();
            UnitStats.Load();
            PlayerColors.Load();

            var input = ScriptableObject.CreateInstance<InputActionAsset>();
            var camera = input.AddActionMap("Camera");
            camera.AddAction("Zoom", InputActionType.Button, "<Keyboard>/f9");
            camera.AddAction("Centre", InputActionType.Button, "<Keyboard>/space");
            Assets.Add(input);

            TMP_Settings.defaultSpriteAsset = SpriteAsset("Default Sprite Asset", "gold");

            SkinRegistry.Load();
        }

        // A sprite asset whose sheet holds one 16x16 square per name, each in its own shade.
        private static TMP_SpriteAsset SpriteAsset(string name, params string[] sprites)
        {
            var sheet = new Texture2D(16 * sprites.Length, 16, TextureFormat.RGBA32, false) { name = name + " sheet" };
            var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            asset.name = name;
            asset.spriteSheet = sheet;
            asset.material = new Material { name = name + " material" };
            asset.material.SetTexture("_MainTex", sheet);
            asset.spriteCharacterTable = new Il2CppSystem.Collections.Generic.List<TMP_SpriteCharacter>();
            asset.spriteGlyphTable = new Il2CppSystem.Collections.Generic.List<TMP_SpriteGlyph>();
            for (int i = 0; i < sprites.Length; i++)
            {
                var shade = new Color32((byte)(80 * (i + 1)), 120, (byte)(200 - 60 * i), 255);
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                        sheet.SetPixel(16 * i + x, y, shade);
                var glyph = new TMP_SpriteGlyph
                {
                    index = (uint)i,
                    glyphRect = new UnityEngine.TextCore.GlyphRect(16 * i, 0, 16, 16),
                    metrics = new UnityEngine.TextCore.GlyphMetrics(16, 16, 0, 14, 16),
                    scale = 1,
                };
                asset.spriteGlyphTable.Add(glyph);
                asset.spriteCharacterTable.Add(new TMP_SpriteCharacter(0xFFFE, glyph) { name = sprites[i], glyphIndex = (uint)i, scale = 1 });
            }
            sheet.Apply();
            asset.UpdateLookupTables();
            Assets.Add(asset);
            return asset;
        }
    }
}
