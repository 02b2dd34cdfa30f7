// Stand-in for the game (assembly_valheim): keyboard input, text fields, the message HUD, the game
// camera and the stealth light level.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput {
    // The one pending press: its key, the frame it counts in, and the world session it was made in,
    // so a press left over from a torn-down world (frame counters restart) never fires in the next.
    private static KeyCode s_key;
    private static int s_frame = -1;
    private static ZNet s_session;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) {
        return key == s_key && s_frame == Time.frameCount && ReferenceEquals(s_session, ZNet.instance);
    }

    // Stand-in: the key goes down during the next frame only.
    public static void PressKey(KeyCode key) {
        s_key = key;
        s_frame = Time.frameCount + 1;
        s_session = ZNet.instance;
    }
}

public class TextInput : MonoBehaviour {
    // Stand-in: whether a text input dialog is open (the host or a test sets it).
    public static bool m_standInVisible;

    public static bool IsVisible() {
        return m_standInVisible;
    }
}

public class MessageHud : MonoBehaviour {
    public enum MessageType {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0) {
        System.Console.Out.WriteLine("[MessageHud] " + text);
    }
}

public class GameCamera : MonoBehaviour {
    public static GameCamera instance;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }
}

public class StealthSystem : MonoBehaviour {
    public static StealthSystem instance;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    // The sun's share counts as much as it shines down; the ambient adds its grey level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLightLevel(Vector3 point) {
        float level = 0f;
        Light light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (light != null) {
            level += light.intensity * Mathf.Clamp01(-light.transform.forward.y);
        }
        Color ambient = RenderSettings.ambientLight;
        level += (ambient.r + ambient.g + ambient.b) / 3f;
        return Mathf.Max(0f, level);
    }
}
