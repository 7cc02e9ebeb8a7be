/*
 * Renders a game model into a sheet of twelve colour variants and hands them out as sprites, one
 * job at a time. PlayerColours validates a request, works out the cell and sheet geometry and a
 * cache key, and either finishes at once from the cache or queues the job and wakes a hidden
 * driver object. The driver calls Step on each Update: the first call for a job runs Begin, which
 * stages a stripped copy and aims the camera with Frame and Refit; every call renders one colour
 * into the job's byte page. After the twelfth colour, End turns the page into a texture and caches
 * it, and Finish cuts it into sprites. The camera, light, render textures, staging object and
 * colour list are static and shared by all jobs; only the render textures are freed when the queue
 * runs dry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace MelsaNex.ModCore.Tools
{
    /// <summary>
    ///     Turns a game model into 2D pictures: a copy of the model is placed far below the scene on a layer of its
    ///     own and captured by a dedicated camera, then laid out on one sheet of pictures (one per player colour)
    ///     that UIs can show directly.
    /// </summary>
    public static partial class IconRenderer
    {
        // Part of every cache key, so bumping it retires every earlier result without touching the cache.
        private const int RendererVersion = 3;

        // The layer the staged model is moved to; the camera sees nothing else.
        private const int Layer = 31;

        /// <summary>
        /// Fixed world point for the staged copy; CutBelow is measured down from its y, in Frame
        /// and FloorRow alike.
        /// </summary>
        private static readonly Vector3 Stage = new Vector3(0f, -5000f, 0f);
        /// <summary>
        /// Waiting jobs, taken in arrival order; only one is ever in progress, held in _current.
        /// </summary>
        private static readonly Queue<Job> Jobs = new Queue<Job>();
        /// <summary>
        /// The latest cache key per job name; asking again under the same name overwrites it.
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>();

        /// <summary>
        /// The job being rendered across several Update calls, null between jobs.
        /// </summary>
        private static Job _current;
        private static Camera _camera;
        private static HDAdditionalCameraData _hd;
        private static Light _light;
        /// <summary>
        /// Sized to twice the picture; recreated when a job needs a different size and freed by
        /// Release once the queue is empty.
        /// </summary>
        private static RenderTexture _rt;
        private static Texture2D _read;
        private static IconRenderDriver _driver;
        private static GameObject _staging;
        /// <summary>
        /// Filled the first time a palette is found and kept from then on.
        /// </summary>
        private static PlayerColor[] _colours;

        /// <summary>
        /// Queues a render of the model in twelve player colours; done gets twelve sprites, either
        /// at once from the cache or later from the driver. Width and height below 8 are raised to
        /// 8.
        /// </summary>
        public static void PlayerColours(string name, GameObject prefab, IconView view, int width, int height,
            Action<Sprite[]> done)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name is required", nameof(name));
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (done == null) throw new ArgumentNullException(nameof(done));

            // A missing view falls back to the building view.
            view ??= IconView.Building;
            var Job = new Job
            {
                Name = name, Prefab = prefab, View = view, Width = System.Math.Max(8, width),
                Height = System.Math.Max(8, height), Done = done
            };

            // Cells are rounded up to a multiple of 4 and the picture is centred in them: a width
            // of 30 gives a cell of 32, and a width of 8 stays 8.
            Job.CellW = ((Job.Width + 3) / 4) * 4;
            Job.CellH = ((Job.Height + 3) / 4) * 4;
            // Twelve colours fill a 4-column by 3-row sheet, so a 30x30 picture gives 32x32 cells
            // and a 128x96 page.
            Job.Colours = 12;
            Job.PageW = Job.CellW * 4;
            Job.PageH = Job.CellH * 3;
            // The key is recorded even when the cache then answers, so CacheKey works for cached
            // jobs too.
            Job.Key = KeyOf(Job);
            Keys[name] = Job.Key;

            // The cache is expected to hold exactly one sheet; any other count counts as a miss
            // and the model is rendered again.
            var Cached = TextureCache.Load("icons " + name, Job.Key);
            if (Cached != null && Cached.Length == 1)
            {
                Finish(Job, Cached[0]);
                return;
            }

            Jobs.Enqueue(Job);

            // Wake is not called directly here; it is handed to the game-data hook.
            ModCore.Civilizations.WhenGameDataLoaded(Wake);
        }

        /// <summary>
        ///     The cache key a job’s pictures are stored under, null for names that were never asked for.
        /// </summary>
        public static string CacheKey(string name)
        {
            return Keys.TryGetValue(name, out var Key) ? Key : null;
        }

        /// <summary>
        ///     Warms the given jobs’ pictures from the cache, when they were rendered before and the cache holds their sheets.
        /// </summary>
        public static void Prefetch(params string[] names)
        {
            foreach (var Name in names) TextureCache.Prefetch("icons " + Name);
        }

        /// <summary>
        /// Builds the key from the renderer version, the game version, the view, the size and, for
        /// every mesh on the model (inactive parts included), its object name, mesh name, vertex
        /// count and bounds size. A part without a mesh adds "-". Materials and textures are not
        /// part of the key.
        /// </summary>
        private static string KeyOf(Job job)
        {
            var Result = new StringBuilder();
            Result.Append(RendererVersion).Append('|').Append(Application.version).Append('|').Append(job.View.Key)
                .Append('|').Append(job.Width).Append('x').Append(job.Height);

            foreach (var Filter in job.Prefab.GetComponentsInChildren<MeshFilter>(true))
                Result.Append('|').Append(Filter.gameObject.name)
                    .Append(':').Append(Filter.sharedMesh != null
                        ? Filter.sharedMesh.name + "/" + Filter.sharedMesh.vertexCount + "/" +
                          Filter.sharedMesh.bounds.size.ToString("F3")
                        : "-");

            foreach (var Renderer in job.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                Result.Append('|').Append(Renderer.gameObject.name)
                    .Append(':').Append(Renderer.sharedMesh != null
                        ? Renderer.sharedMesh.name + "/" + Renderer.sharedMesh.vertexCount + "/" +
                          Renderer.sharedMesh.bounds.size.ToString("F3")
                        : "-");

            return Result.ToString();
        }

        /// <summary>
        /// Does nothing when no work is waiting. Otherwise it creates the driver once, registering
        /// the injected type with Il2Cpp first, because AddComponent cannot use it before that.
        /// </summary>
        private static void Wake()
        {
            if (Jobs.Count == 0 && _current == null) return;

            if (_driver == null)
            {
                if (!ClassInjector.IsTypeRegisteredInIl2Cpp<IconRenderDriver>())
                    ClassInjector.RegisterTypeInIl2Cpp<IconRenderDriver>();

                // Hidden and kept across scene loads, so queued jobs survive a level change.
                var Host = new GameObject("ModCore icon renderer") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(Host);
                _driver = Host.AddComponent<IconRenderDriver>();
            }

            // Turning the driver on starts the Update calls; Step turns it off again.
            _driver.enabled = true;
        }

        /// <summary>
        /// Advances the work by one colour per call. The first call for a job also runs Begin, with
        /// its two test shots, so that call costs more than the rest.
        /// </summary>
        internal static void Step()
        {
            try
            {
                if (_current == null)
                {
                    if (Jobs.Count == 0)
                    {
                        // With nothing queued, the driver stops and only the render textures are
                        // freed; the camera, light and staging object stay for later jobs.
                        _driver.enabled = false;
                        Release();
                        return;
                    }

                    _current = Jobs.Dequeue();
                    // When the model is gone, the job is dropped without calling its handler, and
                    // the next job starts on the next Update.
                    if (!Begin(_current))
                    {
                        _current = null;
                        return;
                    }
                }

                using (CoreLog.Slow("icon render " + _current.Name))
                {
                    // Post-increment: colours 0 to 11 are rendered in order, one per call.
                    RenderColour(_current, _current.Next++);
                }

                if (_current.Next >= _current.Colours)
                {
                    End(_current);
                    _current = null;
                }
            }
            catch (Exception E)
            {
                // Any failure abandons the whole job: the copy is destroyed, the handler is never
                // called and later jobs go on.
                CoreLog.Error("icon renderer: " + _current?.Name + " failed: " + E);
                if (_current?.Instance != null) UnityEngine.Object.Destroy(_current.Instance);
                _current = null;
            }
        }

        /// <summary>
        /// Stages a copy of the model for the camera and aims the camera at it; returns false when
        /// the model is gone.
        /// </summary>
        private static bool Begin(Job job)
        {
            if (job.Prefab == null)
            {
                CoreLog.Warn("icon renderer: the model of '" + job.Name + "' is gone");
                return false;
            }

            EnsureCamera(job);

            if (_staging == null)
            {
                _staging = new GameObject("ModCore icon staging") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_staging);
                _staging.SetActive(false);
            }

            // Instantiated under the inactive staging object, so that none of its scripts wake up before they are gone.
            var Copy = UnityEngine.Object.Instantiate(job.Prefab, _staging.transform);
            Copy.hideFlags = HideFlags.HideAndDontSave;

            // Every script except ColoredPaperOverrides is removed, because RenderColour recolours
            // through that one. DestroyImmediate makes sure they are gone before the copy becomes
            // active.
            foreach (var Script in Copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (Script.TryCast<ColoredPaperOverrides>() == null)
                    UnityEngine.Object.DestroyImmediate(Script);

            // Moving every part to the private layer makes the part visible to the icon camera,
            // whose culling mask holds nothing else.
            foreach (var Part in Copy.GetComponentsInChildren<Transform>(true))
                Part.gameObject.layer = Layer;

            // Particles are switched off and also skipped by BoundsOf, so they neither show nor
            // widen the frame.
            foreach (var Particles in Copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
                Particles.enabled = false;

            // Taking the copy out from under the inactive staging object is what lets SetActive
            // below make it really active.
            Copy.transform.SetParent(null, false);
            Copy.transform.position = Stage;
            Copy.transform.rotation = Quaternion.identity;
            Copy.SetActive(true);

            // A zero-length update puts each animator into its starting pose; an animator that
            // throws is ignored.
            foreach (var Animator in Copy.GetComponentsInChildren<Animator>(true))
                try
                {
                    Animator.Update(0f);
                }
                catch
                {
                }

            job.Instance = Copy;
            // Four bytes per pixel, RGBA; the array starts at zero, so the padding between cells
            // stays transparent.
            job.Page = new byte[job.PageW * job.PageH * 4];

            Frame(job);
            Refit(job);
            return true;
        }

        /// <summary>
        /// Points the orthographic camera along the view's pitch and yaw and sizes it from the
        /// model's bounds. The light is set 35 degrees higher and 35 degrees further round in yaw
        /// than the camera.
        /// </summary>
        private static void Frame(Job job)
        {
            var Rotation = Quaternion.Euler(job.View.Pitch, job.View.Yaw, 0f);
            _camera.transform.rotation = Rotation;
            _light.transform.rotation = Quaternion.Euler(job.View.Pitch + 35f, job.View.Yaw - 35f, 0f);

            var Box = BoundsOf(job.Instance);
            // With a cut, the box is clipped at Cut below the stage: a Cut of 0.5 puts the floor
            // at y = -5000.5.
            if (job.View.CutBelow is float Cut && Box.min.y < Stage.y - Cut)
                Box.SetMinMax(new Vector3(Box.min.x, Stage.y - Cut, Box.min.z), Box.max);

            var Right = Rotation * Vector3.right;
            var Up = Rotation * Vector3.up;
            var Forward = Rotation * Vector3.forward;

            var MinX = float.MaxValue;
            var MaxX = float.MinValue;
            var MinY = float.MaxValue;
            var MaxY = float.MinValue;
            var Centre = Box.center;
            var Extents = Box.extents;

            // Bits 0, 1 and 2 of Corner pick the sign on x, y and z, which visits all eight
            // corners; each corner is projected onto the camera's right and up axes.
            for (var Corner = 0; Corner < 8; Corner++)
            {
                var Point = Centre + new Vector3(
                    (Corner & 1) == 0 ? -Extents.x : Extents.x,
                    (Corner & 2) == 0 ? -Extents.y : Extents.y,
                    (Corner & 4) == 0 ? -Extents.z : Extents.z);
                var X = Vector3.Dot(Point, Right);
                var Y = Vector3.Dot(Point, Up);
                MinX = System.Math.Min(MinX, X);
                MaxX = System.Math.Max(MaxX, X);
                MinY = System.Math.Min(MinY, Y);
                MaxY = System.Math.Max(MaxY, Y);
            }

            var Aspect = (float)job.Width / job.Height;
            var CentreX = (MinX + MaxX) / 2f;
            float Size, CentreY;

            // A fixed size puts the model's lowest point at fraction Ground of the view's height:
            // the bottom edge is CentreY - Size = MinY - 2·Ground·Size. Ground 0 puts it on the
            // bottom edge, and 0.25 a quarter of the way up.
            if (job.View.OrthoSize is float Fixed)
            {
                Size = Fixed;
                CentreY = MinY + Size * (1f - 2f * job.View.Ground);
            }
            else
            {
                // The larger half-extent wins, then Padding widens it. A box 2 high and 4 wide at
                // aspect 1 with Padding 0.1 gives max(1, 2) / 0.8 = 2.5. The 0.05 floor keeps a
                // Padding of 0.5 or more from dividing by zero.
                Size = System.Math.Max((MaxY - MinY) / 2f, (MaxX - MinX) / 2f / Aspect) /
                       System.Math.Max(0.05f, 1f - 2f * job.View.Padding);
                CentreY = (MinY + MaxY) / 2f;
            }

            _camera.orthographic = true;
            _camera.orthographicSize = Size;
            _camera.aspect = Aspect;

            // Depth is always larger than the box, and the camera stands half of it in front of
            // the box centre, so the whole model lies between the near and far planes.
            var Depth = Extents.magnitude * 4f + 1f;
            _camera.transform.position =
                Right * CentreX + Up * CentreY + Forward * (Vector3.Dot(Centre, Forward) - Depth / 2f);
            _camera.nearClipPlane = 0.01f;
            _camera.farClipPlane = Depth;
        }

        // The lowest pixel row that lies above the cut, so that whatever the cut removes does not count when the picture is fitted.
        private static int FloorRow(Job job, int height)
        {
            if (!(job.View.CutBelow is float Cut)) return 0;

            var Box = BoundsOf(job.Instance);
            var Floor = Stage.y - Cut;
            var Lowest = float.MaxValue;

            foreach (var (X, Z) in new[]
                     {
                         (Box.min.x, Box.min.z), (Box.min.x, Box.max.z), (Box.max.x, Box.min.z), (Box.max.x, Box.max.z)
                     })
                Lowest = System.Math.Min(Lowest, _camera.WorldToViewportPoint(new Vector3(X, Floor, Z)).y);

            return System.Math.Max(0, (int)(Lowest * height));
        }

        // Takes a first shot and moves and sizes the camera to what is actually drawn.
        private static void Refit(Job job)
        {
            var Black = Shot(Color.black);
            var White = Shot(Color.white);
            var ShotW = _rt.width;
            var ShotH = _rt.height;

            var Left = ShotW;
            var Bottom = ShotH;
            var Right = -1;
            var Top = -1;

            // Rows below the cut floor are skipped, so parts removed by the cut do not pull the
            // frame down.
            for (var Y = FloorRow(job, ShotH); Y < ShotH; Y++)
            for (var X = 0; X < ShotW; X++)
            {
                var Index = (Y * ShotW + X) * 4;
                if (White[Index] - Black[Index] + (White[Index + 1] - Black[Index + 1]) +
                    (White[Index + 2] - Black[Index + 2]) <= 750)
                {
                    if (X < Left) Left = X;
                    if (X > Right) Right = X;
                    if (Y < Bottom) Bottom = Y;
                    if (Y > Top) Top = Y;
                }
            }

            if (Right < 0)
            {
                // When nothing was drawn, the camera stays where Frame left it.
                CoreLog.Warn("icon renderer: '" + job.Name + "' is not visible from this view");
                return;
            }

            // World units per shot pixel: a size of 2.5 over a 128-row shot is about 0.039.
            var PixelSize = 2f * _camera.orthographicSize / ShotH;
            var Eye = _camera.transform;
            // The gap between the drawn box's centre and the shot's centre; with Left 10, Right 69
            // and a width of 128 it is 40 - 64 = -24 pixels, times PixelSize.
            var ShiftX = ((Left + Right + 1) / 2f - ShotW / 2f) * PixelSize;

            // A fixed-size view keeps its size and only moves, so that the lowest drawn row sits
            // at the Ground fraction of the height.
            if (job.View.OrthoSize.HasValue)
            {
                Eye.position += Eye.right * ShiftX + Eye.up * ((Bottom - job.View.Ground * ShotH) * PixelSize);
                return;
            }

            var ShiftY = ((Bottom + Top + 1) / 2f - ShotH / 2f) * PixelSize;
            var HalfHeight = (Top - Bottom + 1) * PixelSize / 2f;
            var HalfWidth = (Right - Left + 1) * PixelSize / 2f / _camera.aspect;

            Eye.position += Eye.right * ShiftX + Eye.up * ShiftY;
            // The same padding rule as in Frame, now applied to the pixels actually drawn rather
            // than to the bounds.
            _camera.orthographicSize = System.Math.Max(HalfHeight, HalfWidth) /
                                       System.Math.Max(0.05f, 1f - 2f * job.View.Padding);
        }

        /// <summary>
        /// Merges the bounds of active, enabled, non-particle renderers. With none, it returns a
        /// zero-size box at the object's position.
        /// </summary>
        private static Bounds BoundsOf(GameObject go)
        {
            var Any = false;
            var Result = new Bounds(go.transform.position, Vector3.zero);

            foreach (var Part in go.GetComponentsInChildren<Renderer>(false))
                if (Part.enabled && !(Part is ParticleSystemRenderer))
                {
                    if (!Any)
                    {
                        Result = Part.bounds;
                        Any = true;
                    }
                    else
                    {
                        Result.Encapsulate(Part.bounds);
                    }
                }

            return Result;
        }

        /// <summary>
        /// Resizes the render target when needed; the camera and light are built only once and then
        /// reused by every job.
        /// </summary>
        private static void EnsureCamera(Job job)
        {
            // Shots are taken at twice the picture size and averaged down.
            var ShotW = job.Width * 2;
            var ShotH = job.Height * 2;

            if (_rt == null || _rt.width != ShotW || _rt.height != ShotH)
            {
                if (_rt != null)
                {
                    _rt.Release();
                    UnityEngine.Object.Destroy(_rt);
                }

                _rt = new RenderTexture(ShotW, ShotH, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "ModCore icons", hideFlags = HideFlags.HideAndDontSave, antiAliasing = 1
                };
                _rt.Create();

                if (_read != null) UnityEngine.Object.Destroy(_read);
                _read = new Texture2D(ShotW, ShotH, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            if (_camera != null) return;

            var Eye = new GameObject("ModCore icon camera") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(Eye);

            _camera = Eye.AddComponent<Camera>();
            // The camera is left disabled, so it never draws as part of the game's own frame.
            _camera.enabled = false;
            _camera.cullingMask = 1 << Layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;

            _hd = Eye.AddComponent<HDAdditionalCameraData>();
            _hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            // An empty volume mask keeps the scene's volumes from changing how the icons look.
            _hd.volumeLayerMask = 0;
            _hd.antialiasing = HDAdditionalCameraData.AntialiasingMode.None;

            var Sun = new GameObject("ModCore icon light") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(Sun);
            Sun.transform.rotation = Quaternion.Euler(50f, 150f, 0f);

            _light = Sun.AddComponent<Light>();
            _light.type = LightType.Directional;
            // The light is left disabled here as well.
            _light.enabled = false;

            try
            {
                // When the HD light data cannot be added, this is logged once and the light keeps
                // its default intensity.
                Sun.AddComponent<HDAdditionalLightData>().intensity = 3f;
            }
            catch (Exception E)
            {
                CoreLog.Once("icons:light", "icon renderer light: " + E.Message);
            }
        }

        /// <summary>
        /// Renders one colour and writes it into its cell of the page. Without a palette for this
        /// index, the model keeps its own colours.
        /// </summary>
        private static void RenderColour(Job job, int colour)
        {
            var Colours = PlayerColourList();
            if (Colours != null && colour < Colours.Length && Colours[colour]?.CustomColorPalette != null)
                foreach (var Part in job.Instance.GetComponentsInChildren<Renderer>(true))
                    if (!(Part is ParticleSystemRenderer))
                        ColoredPaperOverrides.GetOrCreateComponent(Part)
                            ?.SetColorPalette(Colours[colour].CustomColorPalette);

            // One shot on black and one on white: what differs between them is how transparent each pixel is.
            var Black = Shot(Color.black);
            var White = Shot(Color.white);
            var ShotW = _rt.width;

            // Colours 0–3 fill row 2 of the page, 4–7 row 1 and 8–11 row 0; colour 5 lands at
            // CellW, CellH.
            var CellX = colour % 4 * job.CellW;
            var CellY = (2 - colour / 4) * job.CellH;
            // The offset that centres the picture in its cell: a width of 30 in a 32-wide cell
            // gives 1.
            var PadX = (job.CellW - job.Width) / 2;
            var PadY = (job.CellH - job.Height) / 2;

            for (var Y = 0; Y < job.Height; Y++)
            for (var X = 0; X < job.Width; X++)
            {
                float Red = 0f, Green = 0f, Blue = 0f, Alpha = 0f;

                // Averages each 2x2 block of the double-size shot. Coverage is 1 minus the
                // white–black difference over 765. Colour is summed from the black shot, which is
                // already darkened by coverage, so dividing by Alpha undoes that.
                for (var DY = 0; DY < 2; DY++)
                for (var DX = 0; DX < 2; DX++)
                {
                    var Source = ((Y * 2 + DY) * ShotW + X * 2 + DX) * 4;
                    var Coverage = Mathf.Clamp01(1f -
                                                 (White[Source] - Black[Source] +
                                                  (White[Source + 1] - Black[Source + 1]) +
                                                  (White[Source + 2] - Black[Source + 2])) / 765f);
                    Red += Black[Source];
                    Green += Black[Source + 1];
                    Blue += Black[Source + 2];
                    Alpha += Coverage;
                }

                var Target = ((CellY + PadY + Y) * job.PageW + CellX + PadX + X) * 4;
                // Fully transparent pixels are stored as all zeros.
                if (Alpha <= 0.001f)
                {
                    job.Page[Target] = job.Page[Target + 1] = job.Page[Target + 2] = job.Page[Target + 3] = 0;
                }
                else
                {
                    // Four samples at coverage 0.5 with a black-shot red of 100 give Red 400 and
                    // Alpha 2, so 200 is stored; the alpha byte is 2/4·255 + 0.5, which gives 128.
                    job.Page[Target] = (byte)System.Math.Min(255f, Red / Alpha);
                    job.Page[Target + 1] = (byte)System.Math.Min(255f, Green / Alpha);
                    job.Page[Target + 2] = (byte)System.Math.Min(255f, Blue / Alpha);
                    job.Page[Target + 3] = (byte)System.Math.Min(255f, Alpha / 4f * 255f + 0.5f);
                }
            }
        }

        /// <summary>
        /// Looks through every loaded PlayerColors asset, calling Init when its list is empty, and
        /// keeps the first list it finds. Until one is found it returns null on each call but logs
        /// only once.
        /// </summary>
        private static PlayerColor[] PlayerColourList()
        {
            if (_colours != null) return _colours;

            foreach (var Palette in Resources.FindObjectsOfTypeAll<PlayerColors>())
            {
                if (Palette == null) continue;
                if ((object)Palette.Colors == null) Palette.Init();
                if ((object)Palette.Colors != null) return _colours = Palette.Colors;
            }

            CoreLog.Once("icons:colours",
                "icon renderer: the game's player colours are not loaded; pictures keep the model's own colours");
            return null;
        }

        /// <summary>
        /// Destroys the copy and builds a mipmapped texture from the page, after bleeding colour
        /// into the transparent pixels. It saves an optional PNG, stores the sheet in the cache and
        /// then calls Finish.
        /// </summary>
        private static unsafe void End(Job job)
        {
            UnityEngine.Object.Destroy(job.Instance);
            job.Instance = null;

            var Page = new Texture2D(job.PageW, job.PageH, TextureFormat.RGBA32, true)
            {
                name = "icons " + job.Name, hideFlags = HideFlags.DontUnloadUnusedAsset
            };

            fixed (byte* Pixels = job.Page)
            {
                TextureCache.BleedColour(Pixels, job.PageW, job.PageH, 8);
            }

            var Count = job.PageW * job.PageH;
            var Colours = new Il2CppStructArray<Color32>(Count);
            for (var Index = 0; Index < Count; Index++)
                Colours[Index] = new Color32(job.Page[Index * 4], job.Page[Index * 4 + 1], job.Page[Index * 4 + 2],
                    job.Page[Index * 4 + 3]);

            Page.SetPixels32(Colours);
            // The byte page is dropped once its pixels are in the texture.
            job.Page = null;
            // Mipmaps are rebuilt and the texture stays readable, which EncodeToPNG below needs.
            Page.Apply(true, false);
            Page.filterMode = FilterMode.Trilinear;
            Page.wrapMode = TextureWrapMode.Clamp;

            if (Plugin.SaveIconPictures?.Value ?? false)
                try
                {
                    var Folder = Path.Combine(DiskCache.Root, "icon-pictures");
                    Directory.CreateDirectory(Folder);
                    // Characters that are not allowed in file names are replaced by underscores,
                    // so "a/b" is saved as a_b.png. A failure is logged once and does not stop the
                    // job.
                    File.WriteAllBytes(
                        Path.Combine(Folder, string.Join("_", job.Name.Split(Path.GetInvalidFileNameChars())) + ".png"),
                        ImageConversion.EncodeToPNG(Page));
                }
                catch (Exception E)
                {
                    CoreLog.Once("icons:png", "icon renderer: could not save the picture sheet: " + E.Message);
                }

            // Saved before Finish, so the next request with the same key is answered from the
            // cache.
            TextureCache.Save("icons " + job.Name, job.Key, new[] { Page }, true);
            CoreLog.Info("icon renderer: '" + job.Name + "' rendered (" + job.Colours + " colours, " + job.Width +
                         "x" + job.Height + ")");
            Finish(job, Page);
        }

        /// <summary>
        /// Shared by cache hits and fresh renders. It cuts the twelve sprites at the same cell
        /// positions that RenderColour wrote to, with a centre pivot and 100 pixels per unit. An
        /// exception from the handler is logged and goes no further.
        /// </summary>
        private static void Finish(Job job, Texture2D page)
        {
            // A negative bias picks sharper mip levels when the sprite is shown small.
            page.mipMapBias = -0.5f;

            var Sprites = new Sprite[job.Colours];
            for (var Index = 0; Index < job.Colours; Index++)
            {
                var Area = new Rect(
                    Index % 4 * job.CellW + (job.CellW - job.Width) / 2,
                    (2 - Index / 4) * job.CellH + (job.CellH - job.Height) / 2,
                    job.Width, job.Height);
                var Picture = Sprite.Create(page, Area, new Vector2(0.5f, 0.5f), 100f);
                Picture.name = job.Name + " " + Index;
                Picture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Sprites[Index] = Picture;
            }

            try
            {
                job.Done(Sprites);
            }
            catch (Exception E)
            {
                CoreLog.Error("icon renderer: handler of '" + job.Name + "' failed: " + E);
            }
        }

        private static void Release()
        {
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }

            if (_read != null)
            {
                UnityEngine.Object.Destroy(_read);
                _read = null;
            }
        }

        /// <summary>
        /// One request together with its progress. Instance and Page exist only between Begin and
        /// End.
        /// </summary>
        private sealed class Job
        {
            public string Name;
            public string Key;
            public GameObject Prefab;
            public IconView View;
            public int Width;
            public int Height;
            public int Colours;
            public Action<Sprite[]> Done;
            public GameObject Instance;
            /// <summary>
            /// The next colour index to render, from 0 to Colours.
            /// </summary>
            public int Next;
            public byte[] Page;
            public int CellW;
            public int CellH;
            public int PageW;
            public int PageH;
        }
    }

    /// <summary>
    ///     Spins the render jobs out over the game's own update loop, one colour per `Update` call; the renderer switches
    ///     it off again when the queue is empty.
    /// </summary>
    internal sealed class IconRenderDriver : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop creates injected components through this pointer constructor.
        /// </summary>
        public IconRenderDriver(IntPtr ptr) : base(ptr)
        {
        }

        public void Update()
        {
            IconRenderer.Step();
        }
    }
}
