/*
 * Shows short notices in the lower right of the screen, at most three at once, each for four
 * seconds of real time. Show creates one persistent object on first use, drops expired entries
 * and, at three entries, the oldest, then appends. OnGUI prunes again and draws the list with a
 * green tint for success and an amber tint otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

public class WolfPetCareToast : MonoBehaviour
{
    private struct Entry { public string Message; public bool Success; public float Until; }
    private static WolfPetCareToast instance;
    private readonly List<Entry> active = new List<Entry>();
    private GUIStyle toastStyle;
    private Texture2D background;

    public static void Show(string message, bool success)
    {
        if (string.IsNullOrEmpty(message)) return;
        if (instance == null)
        {
            GameObject go = new GameObject("WolfPetCareToast");
            Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<WolfPetCareToast>();
        }
        for (int i = instance.active.Count - 1; i >= 0; i--)
            if (instance.active[i].Until < Time.realtimeSinceStartup)
                instance.active.RemoveAt(i);
        // Keep a short stack but trim the oldest, so a rapid
        // protect/care sequence remains fully readable.
        if (instance.active.Count >= 3) instance.active.RemoveAt(0);
        // realtimeSinceStartup keeps a pause or a changed time scale from stretching the four
        // seconds.
        instance.active.Add(new Entry { Message = message, Success = success, Until = Time.realtimeSinceStartup + 4f });
    }

    private void OnGUI()
    {
        if (active.Count == 0) return;
        for (int i = active.Count - 1; i >= 0; i--)
            if (Time.realtimeSinceStartup >= active[i].Until) active.RemoveAt(i);
        if (active.Count == 0) return;

        if (toastStyle == null)
        {
            toastStyle = new GUIStyle(GUI.skin.box);
            toastStyle.fontSize = 15;
            toastStyle.alignment = TextAnchor.MiddleLeft;
            toastStyle.padding = new RectOffset(14, 12, 6, 6);
            toastStyle.wordWrap = false;
            toastStyle.normal.textColor = Color.white;
        }

        // At most 420 wide, narrower on small screens, with an 18-pixel right margin.
        float width = Mathf.Min(420f, Screen.width - 24f);
        float height = 35f;
        float x = Screen.width - width - 18f;
        // The stack grows upward with the newest entry at the bottom: three entries on a 1080-high
        // screen sit at y 828, 869 and 910.
        float y = Screen.height - 170f - (active.Count - 1) * 41f;
        for (int i = 0; i < active.Count; i++)
        {
            Color old = GUI.color;
            GUI.color = active[i].Success
                ? new Color(0.76f, 1f, 0.80f, 0.95f)
                : new Color(1f, 0.85f, 0.68f, 0.95f);
            GUI.Box(new Rect(x, y + i * 41f, width, height), active[i].Message, toastStyle);
            GUI.color = old;
        }
    }
}
