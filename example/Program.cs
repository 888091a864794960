// The start: does the host's part (BepInEx loads the plugin, the game builds a scene, Unity runs
// the frames) and reads one command a line from standard input, each one frame.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using JuteRugColorChanger;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Printed after any line that Run turns down, and then the loop goes on to the next line.
        /// </summary>
        private const string Usage = "usage: key NAME | type TEXT | click X Y | drag X Y DX DY | look X Y Z | frame | show";
        /// <summary>
        /// Holds every spawned piece in spawn order. BuildScene empties it first, SpawnPiece adds
        /// to it and Show walks it.
        /// </summary>
        private static readonly List<GameObject> pieces = new List<GameObject>();
        /// <summary>
        /// Built on the first spawn and shared by every piece's renderer, so all pieces read one
        /// colour until a renderer takes its own copy through Renderer.material.
        /// </summary>
        private static Material prefabMaterial;

        public static void Main()
        {
            // Set before LoadPlugin because the plugin's base constructor, which AddComponent
            // runs, opens its .cfg file under Paths.ConfigPath, so a later change would not reach
            // it.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            // The plugin comes before the scene. Any Awake of the plugin runs inside AddComponent
            // while no piece exists yet, and any Start waits for the first frame, after
            // BuildScene.
            GameObject host = LoadPlugin();
            BuildScene();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                // Blank lines are skipped before Run, because splitting one gives an empty array
                // and Run's args[0] would fail on it.
                if (line.Trim().Length > 0 && !Run(line)) System.Console.WriteLine(Usage);
            }
            // As the game does when it quits
            Object.Destroy(host);
        }

        // As BepInEx does: the plugin on a GameObject of its own
        public static GameObject LoadPlugin()
        {
            GameObject host = new GameObject("BepInEx_Manager");
            host.AddComponent<JuteRugColorChangerPlugin>();
            return host;
        }

        // A camera looking ahead and a little down, the local player and three pieces
        public static List<GameObject> BuildScene()
        {
            pieces.Clear();
            GameObject camera = new GameObject("Main Camera");
            camera.transform.position = new Vector3(0, 1.6f, 0);
            // The setter normalizes (0, -0.5, 1) to about (0, -0.447, 0.894), some 26.6 degrees
            // below level.
            camera.transform.forward = new Vector3(0, -0.5f, 1);
            camera.AddComponent<GameCamera>();
            GameObject player = new GameObject("Player");
            player.AddComponent<Player>();
            // The camera's line of sight drops 0.5 per unit forward from y 1.6, so it meets the
            // top of this piece's collider (y 0.05) at about z 3.1.
            SpawnPiece("jute_carpet", new Vector3(0, 0, 3), "3366CC");
            SpawnPiece("jute_carpet_blue", new Vector3(5, 0, 6), null);
            SpawnPiece("wood_floor", new Vector3(-4, 0, 2), null);
            return new List<GameObject> { camera, player }.Concat(pieces).ToList();
        }

        // A piece as the game spawns it: its model with a renderer and a collider, then its
        // ZNetView with the ZDO handed in
        public static GameObject SpawnPiece(string prefab, Vector3 position, string rugColor)
        {
            if (prefabMaterial == null)
            {
                // The pixels run from (0.5, 0.4, 0.2) at 0,0 to (0.7, 0.4, 0.4) at 1,1, so red
                // grows with x and blue with y.
                Texture2D texture = new Texture2D(2, 2) { name = "piece_d" };
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 2; x++)
                        texture.SetPixel(x, y, new Color(0.5f + 0.2f * x, 0.4f, 0.2f + 0.2f * y));
                prefabMaterial = new Material(new Shader("Custom/Piece", "_MainTex", "_BumpMap", "_Color", "_Metallic", "_Glossiness", "_EmissionColor"));
                prefabMaterial.SetTexture("_MainTex", texture);
                prefabMaterial.color = new Color(0.8f, 0.7f, 0.6f);
                prefabMaterial.SetFloat("_Metallic", 0.5f);
            }

            GameObject piece = new GameObject(prefab + "(Clone)");
            piece.AddComponent<Piece>().m_name = "$piece_" + prefab;
            GameObject model = new GameObject("model");
            // Parented while the piece is still at the origin, so the model sits at zero offset
            // and follows the piece when it is moved next. SetParent keeps world position, so
            // moving the piece first would leave the model at the origin.
            model.transform.SetParent(piece.transform);
            model.AddComponent<Renderer>().sharedMaterial = prefabMaterial;
            model.AddComponent<BoxCollider>().size = new Vector3(2, 0.1f, 2);
            piece.transform.position = position;
            ZDO zdo = new ZDO();
            // Without a colour the key is never set, and Show's GetString falls back to (none).
            if (rugColor != null) zdo.Set("RugColor", rugColor);
            // Handed over through a static field just before AddComponent, which runs any Awake of
            // the new component at once.
            ZNetView.m_initZDO = zdo;
            piece.AddComponent<ZNetView>();
            pieces.Add(piece);
            return piece;
        }

        // Runs one command as one frame; false for one that isn't known
        public static bool Run(string line)
        {
            string[] args = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Each argument after the command becomes a number, or NaN where it isn't one: "drag
            // 10 x 1 1" gives 10, NaN, 1, 1, which the checks below reject. Contains finds NaN
            // because float.Equals counts NaN equal to itself.
            float[] numbers = args.Skip(1).Select(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN).ToArray();
            KeyCode[] noKeys = new KeyCode[0];
            switch (args[0])
            {
                // Enum.TryParse also takes a number, so "key 6" runs as KeyCode A. The key is both
                // held for Input.GetKeyDown and sent as one KeyDown event.
                case "key" when args.Length == 2 && System.Enum.TryParse(args[1], out KeyCode key):
                    PlayerLoop.RunFrame(new[] { key }, new Event { type = EventType.KeyDown, keyCode = key });
                    break;
                case "type" when args.Length == 2:
                    // Sends one KeyDown per character, all in this one frame, with keyCode left at
                    // None. Only a single word passes the length check.
                    PlayerLoop.RunFrame(noKeys, args[1].Select(c => new Event { type = EventType.KeyDown, character = c }).ToArray());
                    break;
                case "click" when numbers.Length == 2 && !numbers.Contains(float.NaN):
                    PlayerLoop.RunFrame(noKeys, new Event { type = EventType.MouseDown, mousePosition = new Vector2(numbers[0], numbers[1]) });
                    break;
                case "drag" when numbers.Length == 4 && !numbers.Contains(float.NaN):
                    PlayerLoop.RunFrame(noKeys, new Event { type = EventType.MouseDrag, mousePosition = new Vector2(numbers[0], numbers[1]), delta = new Vector2(numbers[2], numbers[3]) });
                    break;
                case "look" when numbers.Length == 3 && !numbers.Contains(float.NaN):
                    GameCamera.instance.transform.forward = new Vector3(numbers[0], numbers[1], numbers[2]);
                    PlayerLoop.RunFrame(noKeys);
                    break;
                case "frame" when args.Length == 1:
                    PlayerLoop.RunFrame(noKeys);
                    break;
                case "show" when args.Length == 1:
                    // The frame comes first so that GUI.shownText holds what its closing Repaint
                    // drew.
                    PlayerLoop.RunFrame(noKeys);
                    Show();
                    break;
                default:
                    return false;
            }
            return true;
        }

        // Each piece's hover text, saved colour and tint, then what the picker window showed
        private static void Show()
        {
            foreach (GameObject piece in pieces.Where(p => p != null))
            {
                // Reads the model's renderer. Once its Renderer.material has been read, this is
                // that renderer's own copy, so a tint shows on that piece alone.
                Material material = piece.GetComponent<Piece>().GetComponentsInChildren<Renderer>()[0].sharedMaterial;
                // A piece with no Hoverable prints (none), and line breaks become slashes so each
                // piece stays on one line.
                string hover = piece.GetComponent<Hoverable>()?.GetHoverText().Replace("\n", " / ") ?? "(none)";
                string saved = piece.GetComponent<ZNetView>().GetZDO().GetString("RugColor", "(none)");
                System.Console.WriteLine($"{piece.name}: hover '{hover}', RugColor {saved}, _Color #{ColorUtility.ToHtmlStringRGB(material.color)}");
            }
            if (GUI.shownText.Count > 0)
                System.Console.WriteLine("window: " + string.Join(" | ", GUI.shownText));
        }
    }
}
