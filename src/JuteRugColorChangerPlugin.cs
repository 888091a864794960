/*
 * Lets the player recolor jute rug building pieces through an IMGUI HSV color picker. Update
 * watches the configured key, and TryOpenColorPicker finds the nearest rug, first by a camera
 * sphere cast and then by a proximity scan. It loads that rug's current color into the shared
 * static state. OnGUI then draws the picker, where the wheel, brightness slider, hex field and
 * presets edit that state. Apply tints the rug's renderers over grayscale copies of their textures
 * and stores the hex under "RugColor" in the piece's ZDO, which a ZNetView Awake patch reads to
 * restore colors when rugs load. While the picker is open, and for one frame after, Harmony
 * patches suppress player input, report a menu as visible and free the cursor.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace JuteRugColorChanger
{
    /// <summary>
    /// The GUID also names the Harmony instance created in Awake, so UnpatchSelf in OnDestroy
    /// removes the patches registered under this id.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class JuteRugColorChangerPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.modder.juterugcolorchanger";
        public const string PluginName = "Jute Rug Color Changer";
        public const string PluginVersion = "1.2.0";

        // Config
        private static ConfigEntry<float> interactionRange;
        /// <summary>
        /// Both entries are bound in Awake. The range defaults to 10 and serves both as the
        /// sphere-cast length and as the proximity-scan radius. The key defaults to Minus and is
        /// echoed in the rug hover prompt.
        /// </summary>
        private static ConfigEntry<KeyCode> openMenuKey;

        // State
        private static bool showColorPicker = false;
        /// <summary>
        /// Set only by a successful open and cleared on close; ApplyColor does nothing while it is
        /// null.
        /// </summary>
        private static Piece targetPiece = null;
        private static Color selectedColor = Color.red;
        /// <summary>
        /// Six uppercase hex digits without a leading '#'. It may briefly hold fewer than six while
        /// the user is still typing in the hex field.
        /// </summary>
        private static string hexInput = "FF0000";
        /// <summary>
        /// Hue, saturation and brightness are each in 0..1 and mirror selectedColor. Whichever side
        /// changed last is converted to the other: UpdateColorFromHSV after wheel or slider input,
        /// RGBToHSV after an open, a hex entry or a preset click.
        /// </summary>
        private static float hue = 0f;
        private static float saturation = 1f;
        private static float brightness = 1f;
        // Blocks game input for 1 frame after closing, to prevent key leak
        private static int blockInputUntilFrame = -1;
        /// <summary>
        /// Stays true through the frame after closing. Closing in frame 500 sets the limit to 501,
        /// so every patch keeps blocking in frames 500 and 501 and releases in 502.
        /// </summary>
        private static bool BlockGameInput => showColorPicker || Time.frameCount <= blockInputUntilFrame;
        /// <summary>
        /// The size stays 360x440. The position is recentered on every open and written back by
        /// GUI.Window after drags.
        /// </summary>
        private static Rect windowRect = new Rect(0, 0, 360, 440);
        private static bool windowPositioned = false;
        private static bool isDragging = false;
        private static Vector2 dragOffset;
        // Persist colors per ZDO id
        private static Dictionary<ZDOID, Color> savedColors = new Dictionary<ZDOID, Color>();

        // Cached textures
        private static Texture2D colorWheelTexture;
        private static Texture2D brightnessSliderTexture;
        private static Texture2D previewTexture;
        private static Texture2D previewBackdrop;
        private static Texture2D windowBackground;
        private static Texture2D buttonNormal;
        private static Texture2D buttonHover;
        private static Texture2D cancelHover;
        private static Texture2D inputBackground;
        private static Texture2D sliderThumb;

        /// <summary>
        /// Matching is done by substring in IsTargetRug, so any prefab name that contains one of
        /// these entries, in any letter case, counts as a rug.
        /// </summary>
        private static readonly HashSet<string> rugPrefabNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "jute_carpet", "jute_carpet_blue"
        };

        // Store original textures per piece
        private static Dictionary<ZDOID, Dictionary<string, Texture>> originalTextures = new Dictionary<ZDOID, Dictionary<string, Texture>>();
        // Cache grayscale textures to avoid re-reading pixels every frame
        private static Dictionary<int, Texture2D> grayscaleCache = new Dictionary<int, Texture2D>();
        // Track textures that are already grayscale (skip re-converting)
        private static HashSet<int> grayscaleTextureIds = new HashSet<int>();

        /// <summary>
        /// Copied from the instance Logger in Awake so that the static patch classes and helpers
        /// can log.
        /// </summary>
        private static ManualLogSource Log;

        /// <summary>
        /// Returning false from the prefix skips the game's TakeInput entirely and forces its
        /// result to false, so the character ignores input while BlockGameInput holds. Otherwise
        /// the original method runs unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        static class Player_TakeInput_Patch
        {
            static bool Prefix(ref bool __result)
            {
                if (BlockGameInput) { __result = false; return false; }
                return true;
            }
        }

        /// <summary>
        /// While input is blocked, any game code that asks Menu.IsVisible gets true, as if a menu
        /// were open.
        /// </summary>
        [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
        static class Menu_IsVisible_Patch
        {
            static void Postfix(ref bool __result)
            {
                if (BlockGameInput) __result = true;
            }
        }

        /// <summary>
        /// Same rule as the Menu patch, applied to TextInput.IsVisible.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        static class TextInput_IsVisible_Patch
        {
            static void Postfix(ref bool __result)
            {
                if (BlockGameInput) __result = true;
            }
        }

        /// <summary>
        /// Runs after the camera's own mouse-capture logic, so the unlock and show here win over
        /// any lock applied in that same call, leaving the cursor free for the picker.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        static class GameCamera_UpdateMouseCapture_Patch
        {
            static void Postfix()
            {
                if (BlockGameInput)
                {
                    ZCursor.LockState = CursorLockMode.None;
                    ZCursor.Show();
                }
            }
        }

        private Harmony harmony;

        /// <summary>
        /// Textures are not built here; GenerateTextures runs later, in Start.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            interactionRange = Config.Bind("General", "InteractionRange", 10f, "Maximum distance to interact with rugs.");
            openMenuKey = Config.Bind("General", "OpenMenuKey", KeyCode.Minus, "Key to open color picker when near a rug.");
            harmony = new Harmony(PluginGUID);
            harmony.PatchAll();
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded!");
        }

        void OnDestroy()
        {
            // The null-conditional covers an OnDestroy that arrives before Awake created the
            // Harmony instance.
            harmony?.UnpatchSelf();
            DestroyTextures();
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        static class ZNetView_Awake_Patch
        {
            /// <summary>
            /// Runs for every networked object as it wakes. It keeps only valid views that carry a
            /// Piece whose prefab name matches a rug, and any exception thrown inside is swallowed.
            /// </summary>
            static void Postfix(ZNetView __instance)
            {
                try
                {
                    if (__instance == null || !__instance.IsValid()) return;
                    Piece piece = __instance.GetComponent<Piece>();
                    if (piece == null) return;

                    string prefabName = Utils.GetPrefabName(__instance.gameObject);
                    if (!IsTargetRug(prefabName)) return;

                    // Add hover text component
                    Hoverable existingHover = __instance.GetComponent<Hoverable>();
                    // A HoverText is added only when no Hoverable already exists, so existing
                    // hover components are left alone. The added one shows the piece name and is
                    // what the GetHoverText postfix extends.
                    if (existingHover == null)
                    {
                        HoverText hover = __instance.gameObject.AddComponent<HoverText>();
                        hover.m_text = piece.m_name;
                    }

                    // Apply saved color immediately and remember it
                    string savedColor = __instance.GetZDO().GetString("RugColor", "");
                    // The ZDO holds six hex digits without '#', such as "FF0000", so "#" is
                    // prefixed before parsing. An empty string means the rug was never recolored
                    // and keeps its stock look. Caching the parsed color in savedColors lets
                    // TryOpenColorPicker skip the ZDO read later.
                    if (!string.IsNullOrEmpty(savedColor))
                    {
                        if (ColorUtility.TryParseHtmlString("#" + savedColor, out Color parsedColor))
                        {
                            ZDOID zdoid = __instance.GetZDO().m_uid;
                            Renderer[] renderers = __instance.GetComponentsInChildren<Renderer>();
                            ApplyColorToRenderers(renderers, parsedColor, zdoid);
                            savedColors[zdoid] = parsedColor;
                        }
                    }
                }
                catch (System.Exception) { }
            }
        }

        [HarmonyPatch(typeof(HoverText), "GetHoverText")]
        static class HoverText_GetHoverText_Patch
        {
            /// <summary>
            /// Appends a prompt line to the hover text of any HoverText on a rug. With the default
            /// key the line reads "[Minus] Change Color", with the key name taken from
            /// KeyCode.ToString.
            /// </summary>
            static void Postfix(HoverText __instance, ref string __result)
            {
                if (__instance == null) return;
                string prefabName = Utils.GetPrefabName(__instance.gameObject);
                if (IsTargetRug(prefabName))
                {
                    string key = openMenuKey.Value.ToString();
                    __result += $"\n<color=#FFC864>[<color=yellow>{key}</color>] Change Color</color>";
                }
            }
        }

        void Start()
        {
            GenerateTextures();
        }

        /// <summary>
        /// While the picker is open, only Escape is handled. The early return stops the open key
        /// from reopening the picker or switching to another rug.
        /// </summary>
        void Update()
        {
            if (showColorPicker)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CloseColorPicker();
                }
                return;
            }

            if (Input.GetKeyDown(openMenuKey.Value))
            {
                Log.LogInfo($"[Input] Key pressed: {openMenuKey.Value}");
                TryOpenColorPicker();
            }
        }

        /// <summary>
        /// Two-stage search for a rug. If it succeeds, the method loads that rug's color into the
        /// shared state and opens the window. It logs and returns without changing any state when
        /// there is no local player, no camera, or no rug within range.
        /// </summary>
        private void TryOpenColorPicker()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Log.LogWarning("[TryOpen] No local player found");
                return;
            }

            if (GameCamera.instance == null)
            {
                Log.LogWarning("[TryOpen] GameCamera.instance is null");
                return;
            }

            float range = interactionRange.Value;
            Vector3 cameraPos = GameCamera.instance.transform.position;
            Vector3 cameraForward = GameCamera.instance.transform.forward;

            // First try: SphereCast from camera (like vanilla interaction)
            Piece found = null;
            // A sphere of radius 0.5 is swept from the camera along the view direction up to the
            // configured range. SphereCastAll returns hits in no set order, so they are sorted by
            // distance. The nearest rug along the view then wins, and non-rug pieces in front are
            // skipped rather than blocking the search.
            RaycastHit[] hits = Physics.SphereCastAll(cameraPos, 0.5f, cameraForward, range);
            if (hits.Length > 0)
            {
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    if (piece == null) continue;

                    string prefabName = Utils.GetPrefabName(piece.gameObject);
                    if (IsTargetRug(prefabName))
                    {
                        found = piece;
                        Log.LogInfo($"[TryOpen] SphereCast found rug: '{prefabName}' at distance {hit.distance:F1}");
                        break;
                    }
                }
            }

            // Second try: Proximity scan from player position (covers collider gaps)
            if (found == null)
            {
                // The fallback collects every collider within range of the player. Distance is
                // measured to each piece's transform, not to the collider, and the smallest
                // distance wins; every improvement is logged.
                Vector3 playerPos = player.transform.position;
                float closestDist = float.MaxValue;

                Collider[] colliders = Physics.OverlapSphere(playerPos, range);
                foreach (var col in colliders)
                {
                    Piece piece = col.GetComponentInParent<Piece>();
                    if (piece == null) continue;

                    string prefabName = Utils.GetPrefabName(piece.gameObject);
                    if (IsTargetRug(prefabName))
                    {
                        float dist = Vector3.Distance(playerPos, piece.transform.position);
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            found = piece;
                            Log.LogInfo($"[TryOpen] Proximity scan found rug: '{prefabName}' at distance {dist:F1}");
                        }
                    }
                }

                if (found == null)
                {
                    Log.LogInfo("[TryOpen] No rug found nearby");
                    return;
                }
            }

            // From here until the picker closes, all edits and Apply target this piece.
            targetPiece = found;

            // Load saved color (cache first, then ZDO, then renderer)
            ZNetView znview = found.GetComponent<ZNetView>();
            // Color sources are tried in order: the in-memory cache, then the ZDO string, then the
            // first renderer's _Color, then white. Without a valid ZNetView none of these run, and
            // selectedColor keeps the value left by the previous session.
            if (znview != null && znview.IsValid())
            {
                ZDOID zdoid = znview.GetZDO().m_uid;
                if (savedColors.TryGetValue(zdoid, out Color savedColor))
                {
                    selectedColor = savedColor;
                }
                else
                {
                    string savedHex = znview.GetZDO().GetString("RugColor", "");
                    if (!string.IsNullOrEmpty(savedHex))
                    {
                        ColorUtility.TryParseHtmlString("#" + savedHex, out selectedColor);
                    }
                    else
                    {
                        // Get current color from the first renderer that has one
                        selectedColor = GetCurrentRugColor(found);
                    }
                }
            }

            // Deriving HSV and hex here starts the wheel cross, slider thumb and text field in
            // step with the color. Red, for example, gives hue 0, saturation 1, brightness 1 and
            // hex "FF0000".
            Color.RGBToHSV(selectedColor, out hue, out saturation, out brightness);
            hexInput = ColorUtility.ToHtmlStringRGB(selectedColor);
            showColorPicker = true;
            // Recenters the window on each open. On a 1920x1080 screen this gives x = (1920-360)/2
            // = 780 and y = (1080-440)/2 = 320.
            windowRect.x = (Screen.width - windowRect.width) / 2;
            windowRect.y = (Screen.height - windowRect.height) / 2;

            Log.LogInfo($"[TryOpen] SUCCESS - Color picker opened, color=#{hexInput}");
        }

        /// <summary>
        /// Null or empty names return false. Otherwise the name matches if it contains any listed
        /// entry, ignoring case, so a name such as "JUTE_CARPET_blue" matches.
        /// </summary>
        private static bool IsTargetRug(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return false;

            foreach (string target in rugPrefabNames)
            {
                if (prefabName.IndexOf(target, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        // Gets the color from the first renderer of a piece that has one (used for initial color sync)
        private static Color GetCurrentRugColor(Piece piece)
        {
            // Takes the first renderer whose material has a _Color property. White is the result
            // when none has one, including a piece with no renderers.
            Renderer[] renderers = piece.GetComponentsInChildren<Renderer>();
            foreach (var r in renderers)
            {
                if (r.material != null && r.material.HasProperty("_Color"))
                {
                    return r.material.color;
                }
            }
            return Color.white;
        }

        private void CloseColorPicker()
        {
            showColorPicker = false;
            targetPiece = null;
            // Sets the block limit to the next frame, so the Escape or button press that closed
            // the picker is not also seen by the game.
            blockInputUntilFrame = Time.frameCount + 1;
        }

        // Build a cached grayscale copy of a texture
        private static Texture2D GetGrayscaleTexture(Texture sourceTex)
        {
            // The cache is keyed by the source texture's instance id. A cached copy that Unity now
            // reports as destroyed fails the null test and is rebuilt.
            int texId = sourceTex.GetInstanceID();
            if (grayscaleCache.TryGetValue(texId, out Texture2D cached) && cached != null)
                return cached;

            // Read the texture pixels via render texture
            RenderTexture rt = RenderTexture.GetTemporary(sourceTex.width, sourceTex.height, 0, RenderTextureFormat.ARGB32);
            // Blitting into a temporary ARGB32 render texture and reading it back lets the pixels
            // be read without relying on the source texture being CPU-readable.
            Graphics.Blit(sourceTex, rt);

            // ReadPixels reads from the active render texture, so rt is made active only for the
            // read. The previous target is restored and the temporary is released straight after.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;

            Texture2D grayTex = new Texture2D(sourceTex.width, sourceTex.height, TextureFormat.RGBA32, false);
            grayTex.ReadPixels(new Rect(0, 0, sourceTex.width, sourceTex.height), 0, 0);
            grayTex.Apply();

            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            // Convert to neutral grayscale preserving subtle material variation
            Color[] pixels = grayTex.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                // Each pixel becomes a weighted luminance and is then stretched by lum*1.3+0.1,
                // clamped to 1, while alpha is kept. A luminance of 0.5 becomes 0.75, and 0.7
                // gives 1.01, which clamps to 1.
                float lum = pixels[i].r * 0.299f + pixels[i].g * 0.587f + pixels[i].b * 0.114f;
                // Boost contrast slightly to preserve material depth, keep slightly bright
                lum = Mathf.Clamp01(lum * 1.3f + 0.1f);
                pixels[i] = new Color(lum, lum, lum, pixels[i].a);
            }
            grayTex.SetPixels(pixels);
            grayTex.Apply();

            grayscaleCache[texId] = grayTex;
            // The copy's own id is recorded so ApplyColorToRenderers can tell it is already gray.
            // Without this, a second apply would convert the copy again and brighten it further,
            // for example 0.5 to 0.75 and then to 1.0.
            grayscaleTextureIds.Add(grayTex.GetInstanceID());
            Log.LogInfo($"[Grayscale] Created grayscale texture {grayTex.width}x{grayTex.height} from '{sourceTex.name}'");
            return grayTex;
        }

        /// <summary>
        /// Renderers without a material are skipped. The originalTextures entry for a zdoid is
        /// filled only once, from the first renderer processed, and is skipped when zdoid.IsNone()
        /// is true.
        /// </summary>
        private static void ApplyColorToRenderers(Renderer[] renderers, Color color, ZDOID zdoid)
        {
            foreach (var renderer in renderers)
            {
                if (renderer.material == null)
                    continue;

                // Store original textures (once per piece)
                if (!zdoid.IsNone() && !originalTextures.ContainsKey(zdoid))
                {
                    var dict = new Dictionary<string, Texture>();
                    if (renderer.material.HasProperty("_MainTex") && renderer.material.GetTexture("_MainTex") != null)
                        dict["_MainTex"] = renderer.material.GetTexture("_MainTex");
                    if (renderer.material.HasProperty("_BumpMap") && renderer.material.GetTexture("_BumpMap") != null)
                        dict["_BumpMap"] = renderer.material.GetTexture("_BumpMap");
                    originalTextures[zdoid] = dict;
                }

                // Convert to grayscale texture (keeps material depth, removes baked color)
                if (renderer.material.HasProperty("_MainTex"))
                {
                    Texture mainTex = renderer.material.GetTexture("_MainTex");
                    // The main texture is swapped for its grayscale copy unless it already is one,
                    // so the tint colors set below decide the hue.
                    if (mainTex != null && !grayscaleTextureIds.Contains(mainTex.GetInstanceID()))
                    {
                        Texture2D grayscale = GetGrayscaleTexture(mainTex);
                        renderer.material.SetTexture("_MainTex", grayscale);
                    }
                }

                // Apply color across common shaders (multiplies over neutral gray)
                if (renderer.material.HasProperty("_Color"))
                    renderer.material.SetColor("_Color", color);
                // The same color is written to every common tint property the material exposes, so
                // whichever one the shader reads receives it.
                if (renderer.material.HasProperty("_BaseColor"))
                    renderer.material.SetColor("_BaseColor", color);
                if (renderer.material.HasProperty("_MainColor"))
                    renderer.material.SetColor("_MainColor", color);
                if (renderer.material.HasProperty("_TintColor"))
                    renderer.material.SetColor("_TintColor", color);
                // Force non-metallic so the color isn't replaced by environmental reflections
                if (renderer.material.HasProperty("_Metallic"))
                    renderer.material.SetFloat("_Metallic", 0f);
                // Glossiness and smoothness are both fixed at 0.3 whenever the shader has them.
                if (renderer.material.HasProperty("_Glossiness"))
                    renderer.material.SetFloat("_Glossiness", 0.3f);
                if (renderer.material.HasProperty("_Smoothness"))
                    renderer.material.SetFloat("_Smoothness", 0.3f);
                // Add subtle emission so the color doesn't get washed out by lighting
                if (renderer.material.HasProperty("_EmissionColor"))
                {
                    // The _EMISSION keyword is enabled so the emission color takes effect.
                    // Emission is 10% of the tint, so (0.8, 0.15, 0.15) emits (0.08, 0.015,
                    // 0.015).
                    renderer.material.EnableKeyword("_EMISSION");
                    renderer.material.SetColor("_EmissionColor", color * 0.1f);
                }
            }
        }

        private void ApplyColor()
        {
            // Without a target, such as after Cancel or Escape, nothing is applied.
            if (targetPiece == null) return;

            Log.LogInfo($"[ApplyColor] Applying color #{ColorUtility.ToHtmlStringRGB(selectedColor)}");

            ZDOID zdoid = default;
            ZNetView znview = targetPiece.GetComponent<ZNetView>();
            if (znview != null && znview.IsValid())
                zdoid = znview.GetZDO().m_uid;

            // Each renderer's name and shader are logged before tinting.
            Renderer[] renderers = targetPiece.GetComponentsInChildren<Renderer>();
            foreach (var r in renderers)
            {
                if (r.material != null)
                    Log.LogInfo($"[ApplyColor] Renderer: {r.gameObject.name}, Shader: {r.material.shader.name}");
            }

            ApplyColorToRenderers(renderers, selectedColor, zdoid);

            // The color is persisted only when the piece has a valid view. It goes to the local
            // cache and to the ZDO string that the ZNetView Awake patch reads when the rug next
            // loads; a piece without a valid view is tinted only for now.
            if (znview != null && znview.IsValid())
            {
                savedColors[zdoid] = selectedColor;
                znview.GetZDO().Set("RugColor", ColorUtility.ToHtmlStringRGB(selectedColor));
            }
        }

        /// <summary>
        /// Runs once from Start, before any OnGUI draw. The wheel is 200x200 with center 100 and
        /// radius 98. Each pixel inside the radius gets its hue from its angle and its saturation
        /// from its distance, at full value, and pixels outside are left transparent.
        /// </summary>
        private static void GenerateTextures()
        {
            // Color wheel - pure HSV color ring (no checker background)
            int wheelSize = 200;
            colorWheelTexture = new Texture2D(wheelSize, wheelSize, TextureFormat.RGBA32, false);
            
            float centerX = wheelSize / 2f;
            float centerY = wheelSize / 2f;
            float radius = centerX - 2;
            
            for (int y = 0; y < wheelSize; y++)
            {
                for (int x = 0; x < wheelSize; x++)
                {
                    float dx = x - centerX;
                    float dy = y - centerY;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    
                    if (distance <= radius)
                    {
                        // Atan2 lies in (-pi, pi], so dividing by 2*pi, adding 1 and taking the
                        // remainder maps it to [0, 1). Texture row 0 is the bottom, so a positive
                        // dy points up. Pixel (100,149) has dx 0 and dy 49, giving hue 0.25 and
                        // saturation 49/98 = 0.5, while an angle of -pi/2 gives -0.25 + 1 = 0.75.
                        float hue = (Mathf.Atan2(dy, dx) / (2f * Mathf.PI) + 1f) % 1f;
                        float saturation = distance / radius;
                        Color color = Color.HSVToRGB(hue, saturation, 1f);
                        color.a = 1f;
                        
                        if (distance > radius - 1.5f)
                        {
                            float antiAlias = Mathf.Clamp01(radius - distance + 1.5f);
                            color.a = antiAlias;
                        }
                        
                        colorWheelTexture.SetPixel(x, y, color);
                    }
                    else
                    {
                        colorWheelTexture.SetPixel(x, y, new Color(0, 0, 0, 0));
                    }
                }
            }
            colorWheelTexture.Apply();

            // Brightness slider
            brightnessSliderTexture = new Texture2D(1, 256, TextureFormat.RGBA32, false);
            for (int y = 0; y < 256; y++)
            {
                float value = y / 255f;
                brightnessSliderTexture.SetPixel(0, y, new Color(value, value, value, 1f));
            }
            brightnessSliderTexture.Apply();

            // Simple colored pixel for preview boxes
            previewTexture = new Texture2D(1, 1);
            // This single white pixel, tinted through GUI.color, draws every solid shape in the
            // window: the overlay, divider, indicator cross, slider strips, swatches, thumb and
            // borders.
            previewTexture.SetPixel(0, 0, Color.white);
            previewTexture.Apply();

            // Preview backdrop
            previewBackdrop = CreateSolidTexture(new Color(0.3f, 0.3f, 0.3f, 1f));

            // Window background - dark gray
            windowBackground = CreateSolidTexture(new Color(0.12f, 0.12f, 0.14f, 0.96f));
            buttonNormal = CreateSolidTexture(new Color(0.22f, 0.22f, 0.26f, 1f));
            buttonHover = CreateSolidTexture(new Color(0.35f, 0.55f, 0.85f, 1f));
            cancelHover = CreateSolidTexture(new Color(0.7f, 0.25f, 0.25f, 1f));
            inputBackground = CreateSolidTexture(new Color(0.08f, 0.08f, 0.1f, 1f));
            sliderThumb = CreateSolidTexture(Color.white);
        }

        private static Texture2D CreateSolidTexture(Color color)
        {
            // A 1x1 texture that DrawTexture stretches to any rect.
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        private static void DestroyTextures()
        {
            // The null checks cover an OnDestroy that arrives before Start generated the textures.
            if (colorWheelTexture != null) Object.Destroy(colorWheelTexture);
            if (brightnessSliderTexture != null) Object.Destroy(brightnessSliderTexture);
            if (previewTexture != null) Object.Destroy(previewTexture);
            if (previewBackdrop != null) Object.Destroy(previewBackdrop);
            if (windowBackground != null) Object.Destroy(windowBackground);
            if (buttonNormal != null) Object.Destroy(buttonNormal);
            if (buttonHover != null) Object.Destroy(buttonHover);
            if (cancelHover != null) Object.Destroy(cancelHover);
            if (inputBackground != null) Object.Destroy(inputBackground);
            if (sliderThumb != null) Object.Destroy(sliderThumb);
        }

        private void OnGUI()
        {
            // Nothing is drawn while the picker is closed.
            if (!showColorPicker) return;

            // Draw dark overlay behind the window
            GUI.depth = 0;
            // Tints the white pixel to 40% black over the whole screen. GUI.color is then reset so
            // the window itself is not tinted.
            GUI.color = new Color(0, 0, 0, 0.4f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), previewTexture);
            GUI.color = Color.white;
            
            // GUI.Window returns the rect after any drag, and storing it back keeps the window's
            // position across frames.
            windowRect = GUI.Window(948372, windowRect, DrawColorPickerWindow, "");
        }

        /// <summary>
        /// Lays out controls top to bottom with a running y that starts at margin 16. The header
        /// takes 34, the divider 8, the wheel 212, the preview row 28, the RGB label 26, the preset
        /// label 20 and the swatches 40, leaving the 34-high buttons ending at y 418 inside the 440
        /// window.
        /// </summary>
        private void DrawColorPickerWindow(int windowID)
        {
            GUI.DrawTexture(new Rect(0, 0, windowRect.width, windowRect.height), windowBackground);

            float margin = 16;
            float y = margin;

            // Header
            GUIStyle headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.9f, 0.85f, 0.7f) }
            };
            GUI.Label(new Rect(margin, y, windowRect.width - margin * 2, 28), "⚔ Rug Color Changer ⚔", headerStyle);
            y += 34;

            // Divider line
            GUI.color = new Color(0.9f, 0.75f, 0.4f, 0.5f);
            GUI.DrawTexture(new Rect(margin, y, windowRect.width - margin * 2, 1), previewTexture);
            GUI.color = Color.white;
            y += 8;

            // Color wheel
            float wheelSize = 200;
            // (360-200-30)/2 = 65, which leaves room to the wheel's right for a 10 px gap and the
            // 20 px slider, so the slider spans x 275 to 295.
            float wheelX = (windowRect.width - wheelSize - 30) / 2;
            Rect wheelRect = new Rect(wheelX, y, wheelSize, wheelSize);
            GUI.DrawTexture(wheelRect, colorWheelTexture);

            // Wheel indicator
            float indicatorRadius = wheelSize / 2f;
            float maxRadius = indicatorRadius - 2;
            // Inverts the wheel's polar mapping. Sine is subtracted because GUI y grows downward
            // while the wheel angle is counted upward. Hue 0.25 with saturation 0.5 puts the cross
            // 49 px straight above the center.
            float indicatorX = wheelRect.x + indicatorRadius + Mathf.Cos(hue * 2 * Mathf.PI) * (saturation * maxRadius);
            float indicatorY = wheelRect.y + indicatorRadius - Mathf.Sin(hue * 2 * Mathf.PI) * (saturation * maxRadius);
            // A black cross is drawn over bright colors and a white one over dark colors.
            GUI.color = brightness > 0.5f ? Color.black : Color.white;
            GUI.DrawTexture(new Rect(indicatorX - 6, indicatorY - 1, 12, 2), previewTexture);
            GUI.DrawTexture(new Rect(indicatorX - 1, indicatorY - 6, 2, 12), previewTexture);
            GUI.color = Color.white;

            // Handling both MouseDown and MouseDrag lets a drag sweep the color continuously.
            // Clicks beyond radius 98, such as in the rect's corners, are ignored. Use() consumes
            // the event, so the slider and preset checks later in this pass do not react to it
            // too.
            if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
            {
                Vector2 mousePos = Event.current.mousePosition;
                float dx = mousePos.x - (wheelRect.x + indicatorRadius);
                // Negating converts the downward GUI y into the wheel's upward angle, matching how
                // the texture was built.
                float dy = -(mousePos.y - (wheelRect.y + indicatorRadius));
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                if (dist <= maxRadius)
                {
                    hue = (Mathf.Atan2(dy, dx) / (2 * Mathf.PI) + 1f) % 1f;
                    saturation = Mathf.Clamp01(dist / maxRadius);
                    UpdateColorFromHSV();
                    Event.current.Use();
                }
            }

            // Brightness slider
            float sliderW = 20;
            float sliderH = wheelSize;
            float sliderX = wheelRect.xMax + 10;
            Rect sliderRect = new Rect(sliderX, y, sliderW, sliderH);
            
            // The gradient is redrawn each pass as 200 one-pixel strips in the current hue and
            // saturation, so it follows hue changes. Row i has brightness 1 - i/200, which is 1 at
            // the top row and 0.005 at the bottom row.
            for (int i = 0; i < (int)sliderH; i++)
            {
                float val = 1f - (i / sliderH);
                GUI.color = Color.HSVToRGB(hue, saturation, val);
                GUI.DrawTexture(new Rect(sliderRect.x, sliderRect.y + i, sliderW, 1), previewTexture);
            }
            GUI.color = Color.white;

            // Brightness thumb
            float thumbY = sliderRect.y + (1f - brightness) * sliderH;
            GUI.DrawTexture(new Rect(sliderRect.x - 2, thumbY - 1, sliderW + 4, 3), previewTexture);

            if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
            {
                Vector2 mousePos = Event.current.mousePosition;
                if (sliderRect.Contains(mousePos))
                {
                    // The inverse of the thumb mapping: a click 50 px below the top gives 1 -
                    // 50/200 = 0.75, clamped to 0..1.
                    brightness = 1f - Mathf.Clamp01((mousePos.y - sliderRect.y) / sliderH);
                    UpdateColorFromHSV();
                    Event.current.Use();
                }
            }

            y += wheelSize + 12;

            // Preview and hex input row
            GUIStyle labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                normal = { textColor = new Color(0.75f, 0.75f, 0.78f) }
            };

            float previewSize = 44;
            Rect previewBox = new Rect(margin, y, previewSize, previewSize);
            // The preview square is drawn in three layers: the gray backdrop, then the selected
            // color in the same rect, then a border.
            GUI.DrawTexture(previewBox, previewBackdrop);
            GUI.color = selectedColor;
            GUI.DrawTexture(previewBox, previewTexture);
            GUI.color = Color.white;

            // Border around preview
            DrawBorder(previewBox, new Color(0.4f, 0.4f, 0.45f));

            // Hex input on the right of preview
            float hexX = previewBox.xMax + 12;
            GUI.Label(new Rect(hexX, y, 30, 20), "HEX", labelStyle);

            GUIStyle hexStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = Color.white, background = inputBackground },
                focused = { textColor = Color.white, background = inputBackground },
                padding = new RectOffset(8, 8, 4, 4)
            };

            float hexW = windowRect.width - hexX - margin - 30;
            // The field always shows "#" plus hexInput, so any difference from that string means
            // the user edited it during this pass.
            string newHex = GUI.TextField(new Rect(hexX + 28, y, hexW, 24), "#" + hexInput, hexStyle);
            if (newHex != "#" + hexInput)
            {
                // The '#' is stripped and the text trimmed. More than six characters is rejected,
                // so the field shows the last stored value on the next draw. Shorter text is
                // stored uppercased, so "00ff8" is kept without changing the color. Only six
                // characters that parse update the color and HSV, so "00ff80" yields (0, 1, about
                // 0.502).
                string cleaned = newHex.Replace("#", "").Trim();
                if (cleaned.Length <= 6)
                {
                    hexInput = cleaned.ToUpper();
                    if (cleaned.Length == 6 && ColorUtility.TryParseHtmlString("#" + cleaned, out Color parsedColor))
                    {
                        selectedColor = parsedColor;
                        Color.RGBToHSV(selectedColor, out hue, out saturation, out brightness);
                    }
                }
            }

            y += 28;

            // RGB values
            string rgbText = $"R:{(int)(selectedColor.r * 255)}  G:{(int)(selectedColor.g * 255)}  B:{(int)(selectedColor.b * 255)}";
            GUI.Label(new Rect(hexX, y, hexW + 30, 20), rgbText, labelStyle);
            y += 26;

            // Presets
            GUI.Label(new Rect(margin, y, 100, 20), "Presets", labelStyle);
            y += 20;

            // Ten swatches, rebuilt on every call. At a 32 px pitch the row spans 10*32-6 = 314
            // px, ending at x 330 inside the 360 wide window.
            Color[] presets = new Color[]
            {
                new Color(0.8f, 0.15f, 0.15f), new Color(0.9f, 0.45f, 0.1f), new Color(0.9f, 0.85f, 0.2f),
                new Color(0.2f, 0.7f, 0.2f), new Color(0.15f, 0.5f, 0.85f), new Color(0.55f, 0.2f, 0.8f),
                new Color(0.85f, 0.4f, 0.6f), new Color(0.95f, 0.95f, 0.9f), new Color(0.2f, 0.2f, 0.2f),
                new Color(0.6f, 0.35f, 0.15f),
            };

            float presetSize = 26;
            float presetPad = 6;
            float presetStartX = margin;
            for (int i = 0; i < presets.Length; i++)
            {
                Rect presetRect = new Rect(presetStartX + i * (presetSize + presetPad), y, presetSize, presetSize);
                GUI.color = presets[i];
                GUI.DrawTexture(presetRect, previewTexture);
                GUI.color = Color.white;
                DrawBorder(presetRect, new Color(0.5f, 0.5f, 0.55f));

                // Only MouseDown selects a preset, not a drag. The preset color is set first, and
                // HSV and hex are then derived from it.
                if (Event.current.type == EventType.MouseDown && presetRect.Contains(Event.current.mousePosition))
                {
                    selectedColor = presets[i];
                    Color.RGBToHSV(selectedColor, out hue, out saturation, out brightness);
                    hexInput = ColorUtility.ToHtmlStringRGB(selectedColor);
                    Event.current.Use();
                }
            }

            y += presetSize + 14;

            // Buttons
            GUIStyle applyStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white, background = buttonNormal },
                hover = { textColor = Color.white, background = buttonHover },
                active = { textColor = Color.white, background = buttonHover },
                padding = new RectOffset(12, 12, 8, 8),
                border = new RectOffset(2, 2, 2, 2)
            };

            // (360-32-8)/2 = 160, so Cancel starts at 16+160+8 = 184.
            float btnW = (windowRect.width - margin * 2 - 8) / 2;

            // ApplyColor runs before CloseColorPicker because closing clears targetPiece, which
            // ApplyColor needs.
            if (GUI.Button(new Rect(margin, y, btnW, 34), "✓ Apply", applyStyle))
            {
                ApplyColor();
                CloseColorPicker();
            }

            GUIStyle cancelStyle = new GUIStyle(applyStyle)
            {
                normal = { textColor = new Color(0.8f, 0.6f, 0.6f), background = buttonNormal },
                hover = { textColor = Color.white, background = cancelHover }
            };

            // Cancel leaves the rug untouched. The edited color stays in selectedColor, and the
            // next open replaces it when the rug has a valid view.
            if (GUI.Button(new Rect(margin + btnW + 8, y, btnW, 34), "✕ Cancel", cancelStyle))
            {
                CloseColorPicker();
            }

            // Only the top 40 px strip, which holds the header, drags the window.
            GUI.DragWindow(new Rect(0, 0, windowRect.width, 40));
        }

        private static void DrawBorder(Rect rect, Color color)
        {
            // Draws four 1 px edges inside the rect, then restores GUI.color to white so later
            // draws are not tinted.
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1), previewTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1, rect.width, 1), previewTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1, rect.height), previewTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1, rect.y, 1, rect.height), previewTexture);
            GUI.color = Color.white;
        }

        private static void UpdateColorFromHSV()
        {
            // Rebuilds RGB and hex after wheel or slider input so the preview, RGB label and hex
            // field follow. Hue 0.25, saturation 0.5 and brightness 1 give (0.75, 1, 0.5).
            selectedColor = Color.HSVToRGB(hue, saturation, brightness);
            hexInput = ColorUtility.ToHtmlStringRGB(selectedColor);
        }
    }
}
