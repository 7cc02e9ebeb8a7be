/*
 * Checks that looks registered on a civilization reach the game: the game's PlayerSkins getters
 * hand out the registered prefabs and built models, and island palettes gain the civilization's
 * colour cells. It also covers icons being rendered and cached, and mesh, picture and text-sprite
 * files being loaded into engine objects. The helpers build small matches straight from GameState
 * and Player components. They read the palette either from a renderer's MaterialPropertyBlock or
 * from its shared material, and read single pixels through a readable sprite copy, since loaded
 * textures may not be readable. Each test removes its civilization, ends its match and puts back
 * changed globals in a finally block, because registrations and game assets are shared across
 * tests.
 */
using BepInEx.Configuration;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.ModCore;
using MelsaNex.ModCore.Tools;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using Civs = MelsaNex.ModCore.ModCore.Civilizations;

namespace ModCore.Tests;

public class LooksTests
{
    /// <summary>
    /// Shader property id of the palette texture, looked up once for both Block and Source.
    /// </summary>
    static readonly int Palette = Shader.PropertyToID("_ColorPalette");
    /// <summary>
    /// FindObjectsOfTypeAll also returns loaded assets that are not in a scene; the first
    /// SkinRegistry found is used everywhere.
    /// </summary>
    static SkinRegistry Registry => Resources.FindObjectsOfTypeAll<SkinRegistry>()[0];
    static BuildingType Type(BuildingTypeName n) => Resources.FindObjectsOfTypeAll<BuildingTypes>()[0].Get(n);

    /// <summary>
    /// A new folder with a GUID in its name on each call, so files from one test never meet
    /// another's.
    /// </summary>
    static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LooksTests-" + Guid.NewGuid().ToString("N"))).FullName;

    // Left half one colour, right half another.
    static Texture2D Picture(int w, int h, Color32 left, Color32 right)
    {
        // Columns with x < w / 2 take the left colour: for w = 4, columns 0 and 1 are left and 2
        // and 3 are right.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++) t.SetPixel(x, y, x < w / 2 ? left : right);
        return t;
    }

    static Mesh Mesh(string name) => Meshes.Create(name, new[] { Vector3.zero, Vector3.right, Vector3.up }, null, new[] { 0, 1, 2 });

    /// <summary>
    /// Reads the palette that ModCore sets per renderer through a property block. It returns null
    /// when no palette texture was set, which shows that a renderer was left untouched.
    /// </summary>
    static Texture2D Block(Component part)
    {
        var block = new MaterialPropertyBlock();
        part.GetComponentInChildren<MeshRenderer>().GetPropertyBlock(block);
        return block.GetTexture(Palette) as Texture2D;
    }

    /// <summary>
    /// The palette on the shared material, the game's own, used to check that cells without a
    /// colour keep the source pixel.
    /// </summary>
    static Texture2D Source(Component part) => (Texture2D)part.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetTexture(Palette);

    /// <summary>
    /// Cuts a 1×1 sprite at (x, y) and reads it through ReadableCopy, so the pixel can be read even
    /// from a texture that is not readable.
    /// </summary>
    static Color32 Pixel(Texture2D t, int x, int y) => Sprites.ReadableCopy(Sprite.Create(t, new Rect(x, y, 1, 1), default, 100)).GetPixel(0, 0);

    static T Make<T>() where T : Component => new GameObject("LooksTests " + typeof(T).Name).AddComponent<T>();

    /// <summary>
    /// Searches inactive children too and takes the first MeshFilter whose object has the given
    /// name; First throws if there is none.
    /// </summary>
    static Mesh MeshOf(Component visual, string part) => visual.GetComponentsInChildren<MeshFilter>(true).First(f => f.gameObject.name == part).sharedMesh;

    // A match of its own: one player per civilization, islands spawned.
    static GameState Match(params int[] civilizations)
    {
        // Each player's skins are built from the civilization id and the shared registry.
        // SpawnIslands runs only after every player is added, so each one gets an island.
        var state = Make<GameState>();
        foreach (var civ in civilizations)
        {
            var player = Make<Player>();
            player.skins.Value = new PlayerSkins((Civilization)civ, Registry);
            state.Players.Add(player);
        }
        state.SpawnIslands();
        return state;
    }

    // Back to the lobby, as the game goes: the rules frozen at spawning thaw.
    static void End(GameState state)
    {
        // FullReset runs before anything is destroyed, then players and state are destroyed
        // immediately so nothing is left over for the next test.
        state.FullReset();
        Kill(state.Players.ToArray());
        Kill(state);
    }

    /// <summary>
    /// Destroys each component's whole GameObject at once rather than at the end of the frame.
    /// </summary>
    static void Kill(params Component[] parts) => Array.ForEach(parts, p => UnityEngine.Object.DestroyImmediate(p.gameObject));

    // The game's getters hand out the skins' prefabs and a model built from the look-alike's
    // prefab; the switch gives the game's prefab back and rebuilds the standing buildings.
    [Fact]
    public void SkinsAndModelsReachTheGame()
    {
        _ = Host.Plugin;
        // Add makes a new civilization whose looks start as a copy of civilization 2's, while
        // Reskin changes the looks of an existing civilization, here 4.
        var civ = Civs.Add("LooksTests.skins", "Looks Skins", skinsLike: 2);
        var reskin = Civs.Reskin(4);
        GameState state = null;
        try
        {
            var (house, unit, ship) = (Make<BuildingVisual>(), Make<UnitVisual>(), Make<ShipVisual>());
            var mesh = Mesh("LooksTests wall");
            var game = Registry.GetBuildingVisual(Civilization.Viking, BuildingTypeName.Wall);
            var icons = game.icons.Select(s => Sprite.Create(s.texture, s.rect, default, 100)).ToArray();
            // House and Swordsman get whole prefabs. Wall and Farm get a model built from the
            // look-alike's prefab with the given mesh; the wall also gets a flag position, 90 and
            // a set of icons.
            civ.Skins.Building(BuildingTypeName.House, house).Unit((int)Unit.Type.Swordsman, unit)
                .BuildingModel(BuildingTypeName.Wall, mesh, new Vector3(0, 2, 0), 90, icons)
                .BuildingModel(BuildingTypeName.Farm, mesh, icons: icons.Take(3).ToArray());
            reskin.Ship(ship);

            var skins = new PlayerSkins((Civilization)civ.Id, Registry);
            Assert.True(skins.GetBuildingVisualPrefab(Type(BuildingTypeName.House)) == house);
            Assert.True(skins.GetUnitVisualPrefab(Unit.Type.Swordsman) == unit);
            Assert.True(new PlayerSkins(Civilization.Mongols, Registry).GetShipVisualPrefab() == ship);

            // In the built wall the mesh sits on the Viking LOD0 part and the Europe part gets
            // Meshes.Empty, so only one variant shows. The big flag moves to (0, 2, 0) and the
            // given icons replace the game's.
            var wall = skins.GetBuildingVisualPrefab(Type(BuildingTypeName.Wall));
            Assert.True(MeshOf(wall, "wall-viking-mesh_LOD0") == mesh);
            Assert.True(MeshOf(wall, "wall-europe-mesh_LOD0") == Meshes.Empty);
            Assert.Equal(new Vector3(0, 2, 0), wall.transform.Find("flag-big").localPosition);
            Assert.Equal(icons, wall.icons.ToArray());
            // Three icons for twelve colours are ignored: the copy keeps the game's.
            Assert.Equal(Registry.GetBuildingVisual(Civilization.Viking, BuildingTypeName.Farm).icons.ToArray(),
                skins.GetBuildingVisualPrefab(Type(BuildingTypeName.Farm)).icons.ToArray());

            // In a real match, a wall added after spawning is built with the civilization's model.
            state = Match(civ.Id);
            var grid = state.Players[0].Island.grid;
            grid.AddBuilding(new Building { type = Type(BuildingTypeName.Wall) });
            var id = grid.Buildings[0].id;
            Assert.True(MeshOf(grid.buildingVisuals[id], "wall-viking-mesh_LOD0") == mesh);

            // Turning the looks switch off makes the getter return the game's prefab again and
            // rebuilds the standing wall with the game's mesh.
            Civs.AddLooksSwitch(new ConfigFile(Path.Combine(Folder(), "looks.cfg"), false), civ.Skins).Value = false;
            Assert.True(skins.GetBuildingVisualPrefab(Type(BuildingTypeName.Wall)) == game);
            Assert.True(MeshOf(grid.buildingVisuals[id], "wall-viking-mesh_LOD0") == MeshOf(game, "wall-viking-mesh_LOD0"));
            Assert.Equal(1, Civs.RefreshLooks());
        }
        finally
        {
            // civ.Remove does not cover the reskin of an existing civilization, so its ship is
            // cleared by passing null.
            reskin.Ship(null);
            if (state != null) End(state);
            civ.Remove();
        }
    }

    // The island's ground, hills and nature get a palette copy with the civilization's cells.
    [Fact]
    public void IslandColoursPaintTheirCells()
    {
        _ = Host.Plugin;
        var civ = Civs.Add("LooksTests.colours", "Looks Colours", skinsLike: 1);
        Color red = new(1, 0, 0), green = new(0, 1, 0), blue = new(0, 0, 1);
        // Each call takes a cell pair and a colour. The test expects cell (1, 2) to paint pixel
        // (9, 17), (2, 3) to paint (20, 28) and (3, 4) to paint (28, 36), while the swapped pixel
        // (17, 9) keeps the source colour.
        civ.Skins.GroundColour(1, 2, red).NatureColour(2, 3, green).NatureColour(3, 4, green).HillColour(3, 4, blue);
        var state = Match(civ.Id, 3);
        try
        {
            var grid = state.Players[0].Island.grid;
            var ground = Block(grid.groundMeshFilter);
            Assert.Equal(red, ground.GetPixel(9, 17));
            Assert.Equal(Pixel(Source(grid.groundMeshFilter), 17, 9), (Color32)ground.GetPixel(17, 9));
            // The second player's civilization registered no colours, so its ground gets no
            // palette copy at all.
            Assert.Null(Block(state.Players[1].Island.grid.groundMeshFilter));

            // A forest tile and an inner cliff created after spawning also get painted copies.
            // Hills take the nature colours, green at (2, 3), and HillColour overrides the shared
            // cell (3, 4) with blue for hills only.
            grid.nature[new int2(4, 4)] = NatureTile.Forest;
            grid.UpdateNatureVisual(new int2(4, 4));
            grid.AddInnerCliff(new int2(5, 5));
            var (nature, hill) = (Block(grid.natureVisuals[new int2(4, 4)]), Block(grid.innerCliffVisuals[0]));
            Assert.Equal((green, green), (nature.GetPixel(20, 28), nature.GetPixel(28, 36)));
            Assert.Equal((green, blue), (hill.GetPixel(20, 28), hill.GetPixel(28, 36)));
            Assert.Equal(Pixel(Source(grid.innerCliffVisuals[0]), 9, 9), (Color32)hill.GetPixel(9, 9));
            // The game's own nature hub prefab keeps no block; only the copies in the match are
            // painted.
            Assert.Null(Block(Registry.GetNatureVisualHub(Civilization.Middle_East, NatureTile.Forest)));
        }
        finally
        {
            End(state);
            civ.Remove();
        }
    }

    // Twelve pictures per building set on its visual, the sheet cached and reused, PNG saved.
    [Fact]
    public void RenderIconsSetsAndCachesPictures()
    {
        _ = Host.Plugin;
        var civ = Civs.Add("LooksTests.icons", "Looks Icons", skinsLike: 0);
        civ.Skins.BuildingModel(BuildingTypeName.Temple, Mesh("LooksTests temple"));
        // With this setting on, each rendered sheet is also written as a PNG under
        // DiskCache.Root/icon-pictures, named by civilization key and building.
        MelsaNex.ModCore.Plugin.SaveIconPictures.Value = true;
        try
        {
            Sprite[] first = null, second = null;
            // Rendering is spread over frames: the callback has not run when RenderIcons returns,
            // and after 16 frames it has twelve sprites, which are also set on the building's
            // visual.
            Civs.RenderIcons(civ.Id, rendered: (_, s) => first = s);
            Assert.Null(first);
            Host.Frames(16);
            Assert.Equal(12, first.Length);
            var visual = new PlayerSkins((Civilization)civ.Id, Registry).GetBuildingVisualPrefab(Type(BuildingTypeName.Temple));
            Assert.Equal(first, visual.icons.ToArray());
            Assert.True(ImageConversion.LoadImage(new Texture2D(2, 2),
                File.ReadAllBytes(Path.Combine(DiskCache.Root, "icon-pictures", "LooksTests.icons Temple.png"))));

            // The second call answers without any frames passing, from the cached sheet, but its
            // sprites sit on a texture other than the first call's.
            Civs.RenderIcons(civ.Id, rendered: (_, s) => second = s);
            Assert.Equal(12, second.Length);
            Assert.False(second[0].texture == first[0].texture);
        }
        finally
        {
            MelsaNex.ModCore.Plugin.SaveIconPictures.Value = false;
            civ.Remove();
        }
    }

    // A dkmesh file becomes a mesh with its normals and flag; the parse is cached until the
    // file changes; a stream is cached by its version.
    [Fact]
    public void DkmeshFilesLoadAndCache()
    {
        _ = Host.Plugin;
        var path = Path.Combine(Folder(), "LooksTests.dkmesh");
        // Here "v" gives a position and two more numbers, "t" a triangle and "flag" a point and a
        // yaw. Vertex normals come from the triangle: (1,0,0) × (0,1,0) = (0,0,1).
        File.WriteAllText(path, "v 0 0 0 0 0\nv 1 0 0 1 0\nv 0 1 0 0 1\nt 0 1 2\nflag 1 2 3 45\n");
        var normal = Meshes.LoadDkmesh(path, out var flag, out var yaw).normals[2];
        Assert.Equal((new Vector3(0, 0, 1), new Vector3(1, 2, 3), 45f), (normal, flag.Value, yaw));

        // Same size and time: the cached parse is served.
        var time = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "v 0 0 0 0 0\nv 0 0 1 1 0\nv 0 1 0 0 1\nt 0 1 2\nflag 1 2 3 45\n");
        // The new text has the same length, and the old write time is put back, so the cached
        // parse with vertex (1, 0, 0) is still served.
        File.SetLastWriteTimeUtc(path, time);
        Assert.Equal(Vector3.right, Meshes.LoadDkmesh(path, out _, out _).vertices[1]);
        // A later write time forces a re-parse: the triangle (0,0,0), (0,0,1), (0,1,0) now gives
        // (0,0,1) × (0,1,0) = (-1, 0, 0).
        File.SetLastWriteTimeUtc(path, time.AddSeconds(5));
        Assert.Equal(new Vector3(-1, 0, 0), Meshes.LoadDkmesh(path, out _, out _).normals[0]);

        int opened = 0;
        Func<Stream> open = () => { opened++; return File.OpenRead(path); };
        // The stream overload caches by version: the repeated "1" reuses the first parse and a
        // null version always opens, so open runs twice.
        foreach (var version in new[] { "1", "1", null }) Meshes.LoadDkmesh("LooksTests.embedded", open, version, out _, out _);
        Assert.Equal(2, opened);
    }

    // PNG/JPG files become sprites and textures; cached textures come back by key only.
    [Fact]
    public void SpritesAndTextureCache()
    {
        _ = Host.Plugin;
        var dir = Folder();
        Color32 red = new(255, 0, 0, 255), blue = new(0, 0, 255, 255);
        // A 4×2 picture with red columns 0 and 1 and blue columns 2 and 3, so pixel (2, 1) is
        // blue.
        var picture = Picture(4, 2, red, blue);
        foreach (var name in new[] { "00.png", "01.png" })
            File.WriteAllBytes(Path.Combine(dir, name), ImageConversion.EncodeToPNG(picture).ToArray());
        File.WriteAllBytes(Path.Combine(dir, "a.jpg"), ImageConversion.EncodeToJPG(Picture(8, 8, red, red), 95).ToArray());
        File.WriteAllText(Path.Combine(dir, "bad.png"), "not an image");

        var sprite = Sprites.Load(Path.Combine(dir, "00.png"));
        // The sprite's texture is not readable, so its pixels are read through Pixel. LoadTexture
        // with true returns a texture that GetPixel can read directly; JPEG loses detail, hence r
        // > 0.9 rather than exact red.
        Assert.False(sprite.texture.isReadable);
        Assert.Equal(blue, Pixel(sprite.texture, 2, 1));
        Assert.True(Sprites.LoadTexture(Path.Combine(dir, "a.jpg"), true).GetPixel(4, 4).r > 0.9f);
        // Bytes that are not an image throw instead of giving an empty texture. With only 00.png
        // and 01.png present, a set of 2 loads and a set of 3 throws.
        Assert.Throws<InvalidDataException>(() => Sprites.Load(Path.Combine(dir, "bad.png")));
        Assert.Equal(2, Sprites.LoadPlayerColorSet(dir, 2).Length);
        Assert.Throws<FileNotFoundException>(() => Sprites.LoadPlayerColorSet(dir, 3));

        // Textures come back only under the same name and key; any other key gives null.
        TextureCache.Save("LooksTests tex", "k1", new[] { picture }, false);
        Assert.Equal(red, Pixel(TextureCache.Load("LooksTests tex", "k1")[0], 0, 0));
        Assert.Null(TextureCache.Load("LooksTests tex", "k2"));
    }

    // The picture is fitted into the game sprite's rectangle of a new atlas, a fallback of
    // the default sprite asset.
    [Fact]
    public void TextSpritesAddAFallbackAtlas()
    {
        _ = Host.Plugin;
        var root = TMP_Settings.defaultSpriteAsset;
        Color32 green = new(0, 255, 0, 255);
        var picture = Picture(8, 8, green, green);
        Texture sheet = null;
        try
        {
            // Each entry pairs a new sprite name with a game sprite's name and a picture. An entry
            // naming no game sprite is skipped, so only 1 is added, into a new asset hung on the
            // default sprite asset as a fallback.
            Assert.Equal(1, TextSprites.AddLike("LooksTests sprites",
                new[] { new TextSprites.Entry("looks-coin", "gold", picture), new("looks-none", "no such sprite", picture) }));
            var asset = TMP_SpriteAsset.SearchForSpriteByName(root, "looks-coin", out int index);
            Assert.Equal("LooksTests sprites", asset.name);
            var rect = asset.spriteCharacterTable[index].glyph.glyphRect;
            // The 8×8 picture is scaled into the game sprite's 16-pixel rectangle. It fills pixels
            // 0 to 15 and leaves the pixel at 16 transparent.
            Assert.Equal(16, rect.width);
            var atlas = (Texture2D)asset.spriteSheet;
            Assert.Equal((green, green, 0), (Pixel(atlas, rect.x, rect.y), Pixel(atlas, rect.x + 15, rect.y + 15), (int)Pixel(atlas, rect.x + 16, rect.y).a));
            // The new asset's material must show its own atlas, or the sprite would draw from
            // another texture.
            Assert.True(asset.material.GetTexture(Shader.PropertyToID("_MainTex")) == atlas);

            // A sheet of three bytes a pixel is not read as four: the slot stays empty.
            sheet = root.spriteSheet;
            root.spriteSheet = new Texture2D(16, 32, TextureFormat.RGB24, false);
            Assert.Equal(1, TextSprites.AddLike("LooksTests sprites", new[] { new TextSprites.Entry("looks-rgb", "gold", picture) }));
            asset = TMP_SpriteAsset.SearchForSpriteByName(root, "looks-rgb", out index);
            rect = asset.spriteCharacterTable[index].glyph.glyphRect;
            Assert.Equal(0, Pixel((Texture2D)asset.spriteSheet, rect.x, rect.y).a);
        }
        finally
        {
            // The root sheet is put back, and every fallback this test added is removed by name,
            // iterating over a copy because the list changes.
            if (sheet != null) root.spriteSheet = sheet;
            foreach (var added in root.fallbackSpriteAssets.Where(a => a.name == "LooksTests sprites").ToArray())
                root.fallbackSpriteAssets.Remove(added);
        }
    }

    /// <summary>
    /// Counts Awake calls, to show when a copy wakes.
    /// </summary>
    public class Probe : MonoBehaviour
    {
        public int woke;
        void Awake() => woke++;
    }

    // A copy stays inert under the staging parent; Motion spins and bobs, also a copy.
    [Fact]
    public void PrefabCopiesAndMotion()
    {
        _ = Host.Plugin;
        var prefab = Make<Probe>();
        // The copy keeps the prefab's name and is inactive in the hierarchy, so Awake has not run;
        // moving it to the scene root activates it and Awake runs exactly once.
        var copy = Prefabs.Copy(prefab);
        Assert.Equal(("LooksTests Probe", false, 0), (copy.name, copy.gameObject.activeInHierarchy, copy.woke));
        copy.transform.SetParent(null, false);
        Assert.Equal(1, copy.woke);

        var go = new GameObject("LooksTests spinner");
        // A second Add replaces the first: only the last settings end the name. Since they live in
        // the name, a copy made by Instantiate moves as well.
        Motion.Add(go, 90, 0.5f, 2);
        Motion.Add(go, 60, 0.5f, 2);
        Assert.EndsWith("|motion 60 0.5 2", go.name);
        var twin = UnityEngine.Object.Instantiate(go);
        try
        {
            // One frame records the starting rotation and heights; ten more must change all three.
            Host.Frames(1);
            var (turn, y, twinY) = (go.transform.localRotation, go.transform.localPosition.y, twin.transform.localPosition.y);
            Host.Frames(10);
            Assert.NotEqual(turn, go.transform.localRotation);
            Assert.NotEqual(y, go.transform.localPosition.y);
            Assert.NotEqual(twinY, twin.transform.localPosition.y);
        }
        finally
        {
            Kill(go.transform, twin.transform, prefab, copy);
        }
    }
}
