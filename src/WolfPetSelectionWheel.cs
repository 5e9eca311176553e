/*
 * Shows a centered IMGUI picker that lists nearby owned wolves by label, so the owner can send one
 * wolf an attack, recall, stay or go-home order. One persistent GameObject holding the component
 * is created on the first Open and kept across scene loads. Later opens reuse it and reset its
 * state. Open fills parallel id and label lists and sets the mode; OpenStay and OpenHome call Open
 * and then set their flag. While owner is set, Update and OnGUI draw and handle input, and the
 * chosen order is sent only after Close has cleared that state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class WolfPetSelectionWheel : MonoBehaviour {
    /// <summary>
    /// The one shared picker; a non-null owner on it is what makes IsOpen true and lets Update and
    /// OnGUI run.
    /// </summary>
    static WolfPetSelectionWheel instance;
    EntityPlayerLocal owner;
    /// <summary>
    /// Parallel to names: index i in both lists refers to the same wolf, and Choose receives that
    /// index from the button loop.
    /// </summary>
    readonly List<int> ids = new List<int>();
    readonly List<string> names = new List<string>();
    /// <summary>
    /// Mode flags are checked in the order home, stay, attack and then recall, both for the title
    /// and in Choose.
    /// </summary>
    bool isAttack;
    bool isStay;
    bool isHome;
    /// <summary>
    /// Only read for attack orders; OpenStay and OpenHome pass -1.
    /// </summary>
    int targetId;
    GUIStyle labelStyle;
    GUIStyle buttonStyle;
    GUIStyle centerStyle;
    Vector2 wheelScroll = Vector2.zero;
    public static bool IsOpen { get { return instance != null && instance.owner != null; } }
    public static void Open(EntityPlayerLocal player, bool attack, int zombieId, List<EntityWolfPetK23G1C> pets) {
        if (player == null) return;
        if (pets == null || pets.Count == 0) { WolfPetCareToast.Show("No active owned wolves within 35m", false); return; }
        if (instance == null) {
            GameObject go = new GameObject("WolfPet_SelectionWheel");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<WolfPetSelectionWheel>();
        }
        instance.owner = player;
        instance.isAttack = attack;
        instance.isStay = false;
        instance.isHome = false;
        instance.targetId = zombieId;
        instance.ids.Clear();
        instance.names.Clear();
        instance.wheelScroll = Vector2.zero;
        foreach (EntityWolfPetK23G1C pet in pets) {
            instance.ids.Add(pet.entityId);
            instance.names.Add(WolfPetOrders.WolfLabel(pet));
        }
        // Paired with WolfPetModalInput.Release in Close.
        WolfPetModalInput.Acquire(instance, player);
    }
    public static void OpenStay(EntityPlayerLocal player, List<EntityWolfPetK23G1C> pets) {
        Open(player, false, -1, pets);
        // Set after Open because Open resets isStay to false.
        if (instance != null && instance.owner == player) instance.isStay = true;
    }
    public static void OpenHome(EntityPlayerLocal player, List<EntityWolfPetK23G1C> pets) {
        Open(player, false, -1, pets);
        if (instance != null && instance.owner == player) instance.isHome = true;
    }
    void Update() {
        if (owner == null) return;
        WolfPetModalInput.KeepCursor();
        // Escape is swallowed before closing the picker.
        if (Input.GetKeyDown(KeyCode.Escape)) { WolfPetModalInput.SwallowEscape(); Close(); }
    }
    /// <summary>
    /// Closing here makes sure Release still runs if the component is disabled while the picker is
    /// open.
    /// </summary>
    void OnDisable() { if (owner != null) Close(); }
    void Close() { owner = null; ids.Clear(); names.Clear(); WolfPetModalInput.Release(this); }
    void Choose(int index) {
        if (owner == null || index < 0 || index >= ids.Count) return;
        // Everything Choose needs is copied first, because Close clears owner and both lists.
        EntityPlayerLocal p = owner; int id = ids[index]; int target = targetId; bool attack = isAttack; bool stay = isStay; bool home = isHome;
        Close();
        if (home) WolfPetOrders.GoHomeOne(p, id);
        else if (stay) WolfPetOrders.StayOne(p, id);
        else if (attack) WolfPetOrders.AttackOne(p, id, target); else WolfPetOrders.RecallOne(p, id);
    }
    void OnGUI() {
        if (owner == null) return;
        WolfPetModalInput.KeepCursor();
        // Styles are built lazily inside OnGUI because GUI.skin is only usable during GUI calls.
        if (labelStyle == null) {
            labelStyle = new GUIStyle(GUI.skin.label); labelStyle.alignment = TextAnchor.MiddleCenter; labelStyle.fontSize = 20; labelStyle.fontStyle = FontStyle.Bold; labelStyle.normal.textColor = Color.white;
            buttonStyle = new GUIStyle(GUI.skin.button); buttonStyle.alignment = TextAnchor.MiddleCenter; buttonStyle.fontSize = 16; buttonStyle.wordWrap = true;
            centerStyle = new GUIStyle(GUI.skin.button); centerStyle.alignment = TextAnchor.MiddleCenter; centerStyle.fontSize = 15;
        }
        WolfPetModalInput.DrawDimBackground();
        // The panel is capped at 700x500 and shrinks on small screens to keep margins of 16 px at
        // the sides and 24 px at top and bottom.
        float width = Mathf.Min(700f, Screen.width - 32f); float height = Mathf.Min(500f, Screen.height - 48f);
        Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        GUI.Box(panel, GUIContent.none);
        GUI.Label(new Rect(panel.x + 16f, panel.y + 14f, width - 32f, 36f), isHome ? "GO HOME - CHOOSE WOLF" : isStay ? "STAY - CHOOSE WOLF" : isAttack ? "ATTACK - CHOOSE WOLF" : "WHISTLE - CHOOSE WOLF", labelStyle);
        GUI.Label(new Rect(panel.x + 16f, panel.y + 52f, width - 32f, 25f), "Select one wolf by name", buttonStyle);
        // Example at full size with 5 wolves: 3 columns, usable 638, buttonW = (638 - 24) / 3 ≈
        // 204.7, and scrollH = 500 - 183 = 317.
        int count = ids.Count; int columns = count <= 4 ? 2 : 3; float gap = 12f; float usable = width - 62f; float buttonW = (usable - (columns - 1) * gap) / columns; float buttonH = 49f; float scrollH = height - 183f;
        // With 5 wolves over 3 columns there are 2 rows, so the content needs 2 * 59 + 8 = 126 and
        // is raised to 317, leaving nothing to scroll. With 18 wolves there are 6 rows, needing
        // 362, so the view scrolls.
        Rect scrollRect = new Rect(panel.x + 20f, panel.y + 89f, width - 40f, scrollH); float contentH = Mathf.Max(scrollH, Mathf.CeilToInt(count / (float)columns) * (buttonH + 10f) + 8f); wheelScroll = GUI.BeginScrollView(scrollRect, wheelScroll, new Rect(0f, 0f, usable, contentH));
        for (int i = 0; i < count; i++) {
            // Labels longer than 30 characters keep 29 characters plus "...".
            int col = i % columns; int row = i / columns; string label = names[i]; if (label.Length > 30) label = label.Substring(0, 29) + "...";
            // EndScrollView is called before returning so BeginScrollView stays balanced.
            if (GUI.Button(new Rect(col * (buttonW + gap), row * (buttonH + 10f) + 4f, buttonW, buttonH), label, buttonStyle)) { GUI.EndScrollView(); Choose(i); return; }
        }
        GUI.EndScrollView();
        // Stay and home modes get an "all" button beside Cancel; the other modes show a single
        // centered Cancel.
        if (isHome || isStay) {
            if (GUI.Button(new Rect(panel.x + width * 0.5f - 190f, panel.y + height - 74f, 180f, 51f), isHome ? "HOME ALL" : "STAY ALL", centerStyle)) { EntityPlayerLocal p = owner; bool home=isHome; Close(); if(home) WolfPetOrders.GoHomeAll(p); else WolfPetOrders.StayAll(p); return; }
            if (GUI.Button(new Rect(panel.x + width * 0.5f + 10f, panel.y + height - 74f, 180f, 51f), "CANCEL", centerStyle)) Close();
        } else if (GUI.Button(new Rect(panel.x + width * 0.5f - 92f, panel.y + height - 74f, 184f, 51f), "CANCEL", centerStyle)) Close();
    }
}
