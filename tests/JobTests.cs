/*
 * Drives the rug colour plugin end to end through Program's text commands (key, click, drag, type,
 * look, frame). It checks what the plugin draws, logs, saves to the config file and to ZDOs, and
 * paints on materials. Each test loads its own plugin host and scene through Load. Dispose closes
 * any open picker, destroys the host and scene, restores the console and deletes the per-test
 * config folder. Console output goes into log so that logged lines can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

// The plugin keeps static state and Harmony patches are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JuteRugColorChanger.Tests
{
    // One test a job of ../shared/jobs.md, through the plugin as the example hosts it. The window
    // is centred at (780, 320) on a 1920 x 1080 screen.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Screen points for the Apply and Cancel buttons and the first preset. They hold only
        /// while the window stays where it opens, so a test that drags the window clicks its own
        /// coordinates afterwards.
        /// </summary>
        private const string Apply = "click 876 721", Cancel = "click 1044 721", FirstPreset = "click 809 677";
        /// <summary>
        /// A fresh folder for each test instance, so one test's config file never reaches another;
        /// Dispose deletes it.
        /// </summary>
        private readonly string configFolder = Path.Combine(Path.GetTempPath(), "jute-tests-" + Guid.NewGuid());
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The real console writer, kept so that Dispose can restore it after the constructor sends
        /// output into log.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Null when no plugin is loaded; Unload_RemovesThePatches clears it so that Dispose sends
        /// no Escape to a removed plugin.
        /// </summary>
        private GameObject host;
        private List<GameObject> scene = new List<GameObject>();

        public JobTests()
        {
            // Set before any Load, so the plugin reads and writes its .cfg under the temp folder.
            Paths.ConfigPath = configFolder;
            Console.SetOut(log);
        }

        public void Dispose()
        {
            // Closes a picker left open, and lets its input block pass
            if (host != null) Program.Run("key Escape");
            Program.Run("frame");
            // Destroying the host removes the plugin's patches, as Unload_RemovesThePatches
            // checks, before the scene pieces are destroyed.
            UnityEngine.Object.Destroy(host);
            scene.ForEach(UnityEngine.Object.Destroy);
            Console.SetOut(console);
            if (Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
        }

        /// <summary>
        /// The file is named after the plugin GUID; Load writes a supplied config to this same
        /// path.
        /// </summary>
        private string ConfigFile => Path.Combine(configFolder, JuteRugColorChangerPlugin.PluginGUID + ".cfg");
        /// <summary>
        /// The indices follow the order BuildScene returns; the tests use scene[4] as a piece that
        /// is not a rug.
        /// </summary>
        private GameObject Rug => scene[2];
        /// <summary>
        /// Counts any text drawn in the last frame, so it relies on nothing but the picker drawing
        /// GUI text.
        /// </summary>
        private static bool PickerOpen => GUI.shownText.Count > 0;
        // The hex field's text and the RGB line in the last frame
        private static string ShownHex => GUI.shownText.Single(t => t.StartsWith("#"));
        /// <summary>
        /// Single throws when no text or several texts match, so these fail loudly if the picker is
        /// closed.
        /// </summary>
        private static string ShownRgb => GUI.shownText.Single(t => t.StartsWith("R:"));
        private static Material MaterialOf(GameObject piece) => piece.GetComponent<Piece>().GetComponentsInChildren<Renderer>()[0].sharedMaterial;
        private static ZDO ZdoOf(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// A supplied config is written before the plugin loads, so its values are read at startup;
        /// the frame lets the plugin run once before any assertion.
        /// </summary>
        private void Load(string config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory(configFolder);
                File.WriteAllText(ConfigFile, config);
            }
            host = Program.LoadPlugin();
            scene = Program.BuildScene();
            Program.Run("frame");
        }

        private GameObject Spawn(string prefab, Vector3 position, string rugColor)
        {
            GameObject piece = Program.SpawnPiece(prefab, position, rugColor);
            // Recorded in scene so that Dispose destroys it. A null rugColor spawns a rug with no
            // saved colour.
            scene.Add(piece);
            return piece;
        }

        private static void AssertColor(Color expected, Color actual)
        {
            // Compares the channels with a tolerance of 0.002, which absorbs 8-bit rounding: 0x26
            // / 255 = 0.149 against an expected 0.15.
            Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a }, new[] { actual.r, actual.g, actual.b, actual.a }, (a, b) => Math.Abs(a - b) < 0.002f);
        }

        [Fact]
        public void Load_ValuesInTheConfigFileWin()
        {
            Load("[General]\nInteractionRange = 4\nOpenMenuKey = K\n");
            Assert.Contains("[Info: Jute Rug Color Changer] Jute Rug Color Changer v1.2.0 loaded!", log.ToString());

            // With the open key set to K in the config, the default Minus key opens nothing.
            Program.Run("key Minus");
            Assert.False(PickerOpen);
            Program.Run("key K");
            Assert.Equal("#3366CC", ShownHex);

            Program.Run("key Escape");
            UnityEngine.Object.Destroy(Rug);
            // With the default rug gone, this rug sits 6 units along z, beyond the configured
            // range of 4, so K finds nothing.
            Spawn("jute_carpet", new Vector3(0, 0, 6), null);
            Program.Run("key K");
            Assert.False(PickerOpen);
            Assert.Contains("No rug found nearby", log.ToString());
        }

        [Fact]
        public void Load_WithoutAFileWritesTheDefaults()
        {
            Load();
            string written = File.ReadAllText(ConfigFile);
            // [\s\S]* spans the line breaks between keys, and the trailing \s keeps 10 from also
            // matching 100.
            Assert.Matches(@"\[General\][\s\S]*InteractionRange = 10\s[\s\S]*OpenMenuKey = Minus\s", written);
        }

        [Fact]
        public void Restore_TintsARugFromItsSavedColour()
        {
            Load();
            // An upper-case prefab name with a suffix is still tinted.
            GameObject green = Spawn("JUTE_CARPET_BLUE", new Vector3(20, 0, 20), "00FF00");
            // ZZZZZZ does not parse as hex, so this rug keeps its prefab look.
            GameObject unparsed = Spawn("jute_carpet", new Vector3(-20, 0, 20), "ZZZZZZ");

            Material material = MaterialOf(green);
            AssertColor(new Color(0, 1, 0), material.color);
            // The emission is the colour times 0.1 on every channel, alpha included: (0, 1, 0, 1)
            // * 0.1.
            AssertColor(new Color(0, 0.1f, 0, 0.1f), material.GetColor("_EmissionColor"));
            Assert.True(material.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(0f, material.GetFloat("_Metallic"));
            Assert.Equal(0.3f, material.GetFloat("_Glossiness"));
            // The prefab's first pixel (0.5, 0.4, 0.2): lum 0.4071, then 0.4071 * 1.3 + 0.1
            Color gray = ((Texture2D)material.GetTexture("_MainTex")).GetPixels()[0];
            AssertColor(new Color(0.6292f, 0.6292f, 0.6292f), gray);

            // The non-rug piece and the unparsed rug keep the base colour (0.8, 0.7, 0.6) and a
            // metallic of 0.5.
            foreach (GameObject untouched in new[] { scene[4], unparsed })
            {
                AssertColor(new Color(0.8f, 0.7f, 0.6f), MaterialOf(untouched).color);
                Assert.Equal(0.5f, MaterialOf(untouched).GetFloat("_Metallic"));
            }
        }

        [Fact]
        public void Hover_ARugsTextGainsTheKeyLine()
        {
            Load();
            // Strips the rich-text tags, so only the piece name and the key line are compared.
            string rugText = Regex.Replace(Rug.GetComponent<Hoverable>().GetHoverText(), "<[^>]+>", "");
            Assert.Equal("$piece_jute_carpet\n[Minus] Change Color", rugText);

            // A HoverText that is not on a rug returns its text unchanged, so the key line is
            // added only to rugs.
            HoverText floorText = scene[4].AddComponent<HoverText>();
            floorText.m_text = "Wood floor";
            Assert.Equal("Wood floor", floorText.GetHoverText());
        }

        [Fact]
        public void Open_TakesTheNearestRugOnTheCameraLine()
        {
            Load();
            // Raised, so the cast meets it first, though it was made after the other
            Spawn("jute_carpet", new Vector3(0, 0.8f, 1.5f), "FF8800");
            Program.Run("key Minus");
            Assert.Equal("#FF8800", ShownHex);
        }

        [Fact]
        public void Open_FallsBackToTheNearestRugAroundThePlayer()
        {
            Load();
            // Looking away makes the camera cast miss, so the proximity scan has to find the rug.
            Program.Run("look 0 0 -1");
            Program.Run("key Minus");
            Assert.Equal("#3366CC", ShownHex);
            Assert.Contains("Proximity scan found rug: 'jute_carpet'", log.ToString());

            Program.Run("key Escape");
            // Far from every rug, so the proximity scan also comes back empty.
            Player.m_localPlayer.transform.position = new Vector3(100, 0, 100);
            Program.Run("key Minus");
            Assert.False(PickerOpen);
            Assert.Contains("No rug found nearby", log.ToString());
        }

        [Fact]
        public void Open_StartsOnTheCacheThenTheZdoThenTheRenderer()
        {
            Load();
            // Changing the ZDO after load does not change the opening colour, because the colour
            // held for this rug comes first.
            ZdoOf(Rug).Set("RugColor", "00FF00");
            Program.Run("key Minus");
            Assert.Equal("#3366CC", ShownHex);

            Program.Run("key Escape");
            UnityEngine.Object.Destroy(Rug);
            // A newly spawned rug has no held colour, so its ZDO value is shown.
            ZdoOf(Spawn("jute_carpet", new Vector3(0, 0, 3), null)).Set("RugColor", "FF00FF");
            Program.Run("key Minus");
            Assert.Equal("#FF00FF", ShownHex);

            Program.Run("key Escape");
            UnityEngine.Object.Destroy(scene.Last());
            Program.Run("key Minus");
            // Having no ZDO value, this rug shows its renderer colour (0.8, 0.7, 0.6), which reads
            // as CC B2 99.
            Assert.Equal("#CCB299", ShownHex);
        }

        [Fact]
        public void Choose_WheelSliderPresetAndDrag()
        {
            Load();
            Program.Run("key Minus");
            // The wheel's right edge: hue 0, full saturation, the rug's brightness 0.8 kept
            Program.Run("click 1043 478");
            Assert.Equal("#CC0000", ShownHex);
            // A quarter of the way down the slider
            Program.Run("drag 1065 428 0 5");
            // 0.75 * 255 = 191.25, shown as BF, so the drag set the brightness to 0.75.
            Assert.Equal("#BF0000", ShownHex);
            Program.Run(FirstPreset);
            Assert.Equal("#CC2626", ShownHex);
            Assert.Equal("R:204  G:38  B:38", ShownRgb);

            // Dragged 96 px right by its top, the fourth preset's old place is the first's now
            Program.Run("drag 900 330 96 0");
            // 809 + 96 = 905: the first preset, moved with the window.
            Program.Run("click 905 677");
            Assert.Equal("#CC2626", ShownHex);
        }

        [Fact]
        public void Choose_HexField()
        {
            Load();
            Program.Run("key Minus");
            // Focuses the hex field; six Backspaces clear its six digits and leave the '#'.
            Program.Run("click 890 600");
            for (int i = 0; i < 6; i++) Program.Run("key Backspace");
            Program.Run("type 00ff00");
            Assert.Equal("#00FF00", ShownHex);
            Assert.Equal("R:0  G:255  B:0", ShownRgb);

            Program.Run("key Backspace");
            // A five-digit value is shown but does not parse, so the RGB line keeps the last valid
            // colour.
            Assert.Equal("#00FF0", ShownHex);
            Assert.Equal("R:0  G:255  B:0", ShownRgb);
            Program.Run("type 01");
            Assert.Equal("#00FF00", ShownHex);

            for (int i = 0; i < 6; i++) Program.Run("key Backspace");
            Program.Run("type GGGGGG");
            // Text that is not hex is shown as typed but does not change the colour.
            Assert.Equal("#GGGGGG", ShownHex);
            Assert.Equal("R:0  G:255  B:0", ShownRgb);
        }

        [Fact]
        public void Apply_SavesTheColourAndTintsTheRug()
        {
            Load();
            Program.Run("key Minus");
            Program.Run(FirstPreset);
            Program.Run(Apply);
            Assert.False(PickerOpen);
            // The colour is saved without the '#'.
            Assert.Equal("CC2626", ZdoOf(Rug).GetString("RugColor", ""));
            AssertColor(new Color(0.8f, 0.15f, 0.15f), MaterialOf(Rug).color);

            Program.Run("key Minus");
            Assert.Equal("#CC2626", ShownHex);
        }

        [Fact]
        public void Cancel_AndEscapeCloseWithoutChange()
        {
            Load();
            foreach (string close in new[] { Cancel, "key Escape" })
            {
                Program.Run("key Minus");
                Program.Run(FirstPreset);
                // Drawing the window each frame makes no new texture
                int id = new Texture2D(1, 1).GetInstanceID();
                Program.Run("frame");
                Assert.Equal(id + 1, new Texture2D(1, 1).GetInstanceID());
                Program.Run(close);
                Assert.False(PickerOpen);
                Assert.Equal("3366CC", ZdoOf(Rug).GetString("RugColor", ""));
                // Input stays blocked on the closing frame and on the next one, and returns on the
                // second frame.
                Assert.False(Player.m_localPlayer.TakeInput());
                Program.Run("frame");
                Assert.False(Player.m_localPlayer.TakeInput());
                Program.Run("frame");
                Assert.True(Player.m_localPlayer.TakeInput());
            }
            // Neither way of closing changed the rug: it still shows 3366CC, that is (0.2, 0.4,
            // 0.8).
            AssertColor(new Color(0.2f, 0.4f, 0.8f), MaterialOf(Rug).color);
        }

        [Fact]
        public void Block_TheGameWhileThePickerIsOpen()
        {
            Load();
            Assert.True(Player.m_localPlayer.TakeInput());
            // Before the picker opens, the cursor is locked and the game takes input.
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);

            Program.Run("key Minus");
            Assert.False(Player.m_localPlayer.TakeInput());
            Assert.True(Menu.IsVisible());
            Assert.True(TextInput.IsVisible());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Assert.True(ZCursor.visible);
        }

        [Fact]
        public void Unload_RemovesThePatches()
        {
            Load();
            Program.Run("key Minus");
            Program.Run("key Escape");
            Program.Run("frame");
            // Menu.IsVisible still reports true a frame after closing; destroying the host alone
            // turns it false, so the value came from the plugin's patch.
            Assert.True(Menu.IsVisible());

            UnityEngine.Object.Destroy(host);
            host = null;
            Assert.False(Menu.IsVisible());
            Assert.True(Player.m_localPlayer.TakeInput());
        }
    }
}
