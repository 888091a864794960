// Plain stand-in for the game's own classes that the plugin uses and patches (the game isn't
// rebuilt here). Patched methods are NoInlining so that the JIT can't inline them past a patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => this == default;
}

// The saved data of one networked object
public class ZDO
{
    private static uint nextId;
    private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    public readonly ZDOID m_uid = new ZDOID(1, ++nextId);

    public string GetString(string name, string defaultValue) => strings.TryGetValue(name, out string value) ? value : defaultValue;
    public void Set(string name, string value) => strings[name] = value;
}

public class ZNetView : MonoBehaviour
{
    // Set by the host before AddComponent<ZNetView>(); the next view takes it
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public interface Hoverable
{
    string GetHoverText();
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_text;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Awake() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
    private void Update() => UpdateMouseCapture();

    // In play the game holds the mouse
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.visible = false;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool visible;

    public static void Show() => visible = true;
}

public static class Menu
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public static class TextInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}
