/*
 * Draws a storage window for a pet bowl block and moves items between the player's backpack and
 * the bowl. The bowl block offers open, info and pickup commands, and its open command hands off
 * to WolfPetBowls.Open. The window is one persistent MonoBehaviour. Its static Open sets the
 * owner, the bowl position and the food-or-water mode, and Close clears them. Every OnGUI pass
 * rereads bowl stock and backpack contents, draws both grids, and turns clicks, drags and wheel
 * scrolls into DepositFromBagSlot or Withdraw calls. Item icons come from a reflection-based atlas
 * reader that caches resolved sprites and throttles repeated failed lookups.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Resolves sprite textures and UV rectangles from atlas objects found through reflection. Hits are
/// cached per key, and misses go on a short timed block list. All state is static and shared by
/// every caller.
/// </summary>
public static class WolfPetAtlas
{
    /// <summary>
    /// Keyed by "atlasName/spriteName". An entry is reused only while its texture reference is
    /// still non-null, so a destroyed texture triggers a fresh lookup.
    /// </summary>
    private static readonly Dictionary<string, Icon> Cache = new Dictionary<string, Icon>();
    /// <summary>
    /// Holds the unscaled time before which a failed key is not looked up again. Resolve sets it to
    /// now plus 2 seconds after a miss.
    /// </summary>
    private static readonly Dictionary<string, float> MissUntil = new Dictionary<string, float>();
    /// <summary>
    /// Includes non-public instance members so that private fields and properties on game objects
    /// can be read.
    /// </summary>
    private static readonly BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
    private static Type atlasType;
    private static MethodInfo getSprite;
    /// <summary>
    /// Filled by the last successful Scan. Once it is non-empty, Scan never runs again.
    /// </summary>
    private static UnityEngine.Object[] atlases;
    /// <summary>
    /// Throttles scans to one every 3 seconds of unscaled time while no atlas has been found.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// Keeps the lookup failure warning to a single log line.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// Tries a parameterless property first, then a field with the same name. Returns null when the
    /// object is null, no member matches, or the getter throws. Indexed properties are skipped
    /// because they need arguments.
    /// </summary>
    private static object Member(object o, string key)
    {
        if (o == null) return null;
        Type t = o.GetType();
        try
        {
            PropertyInfo p = t.GetProperty(key, Members);
            if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(o, null);
            FieldInfo f = t.GetField(key, Members);
            return f == null ? null : f.GetValue(o);
        }
        catch { return null; }
    }

    /// <summary>
    /// Converts with Convert.ToInt32, which rounds fractional values. For example, 12.7 becomes 13.
    /// A missing member or a non-convertible value gives the fallback.
    /// </summary>
    private static int Number(object o, string member, int fallback = 0)
    {
        try
        {
            object v = Member(o, member);
            return v == null ? fallback : Convert.ToInt32(v);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Finds the UIAtlas type, its GetSprite(string) method and every loaded instance. An empty
    /// instance array leaves the early return open, so the search repeats after the next 3-second
    /// window.
    /// </summary>
    private static void Scan()
    {
        if (atlases != null && atlases.Length > 0) return;
        if (Time.unscaledTime < nextScan) return;
        // Set before the try block, so an exception also waits out the 3 seconds before the next
        // attempt.
        nextScan = Time.unscaledTime + 3.0f;
        try
        {
            if (atlasType == null)
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // With throwOnError false, assemblies without the type return null and the
                    // loop moves on.
                    atlasType = asm.GetType("UIAtlas", false);
                    if (atlasType != null) break;
                }
            }
            if (atlasType == null) return;
            if (getSprite == null)
                getSprite = atlasType.GetMethod("GetSprite", Members, null, new Type[] { typeof(string) }, null);
            if (getSprite == null) return;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
            // active scene objects.
            atlases = Resources.FindObjectsOfTypeAll(atlasType);
        }
        catch (Exception e)
        {
            if (!warned) { warned = true; Debug.LogWarning("[WolfPet K16g] ICON_ATLAS_LOOKUP_FAILED " + e.GetType().Name); }
        }
    }

    /// <summary>
    /// Holds a resolved sprite: its atlas texture plus a normalized UV rectangle for
    /// DrawTextureWithTexCoords.
    /// </summary>
    private sealed class Icon
    {
        public Texture Texture;
        public Rect Uv;
    }

    /// <summary>
    /// Returns a cached icon, or null during a recent miss window. Otherwise it checks every atlas
    /// whose name contains atlasName (case-insensitive) and uses the first one that returns a
    /// sprite, a texture and a positive size.
    /// </summary>
    private static Icon Resolve(string atlasName, string spriteName)
    {
        if (string.IsNullOrEmpty(spriteName)) return null;
        string key = atlasName + "/" + spriteName;
        Icon hit;
        if (Cache.TryGetValue(key, out hit) && hit != null && hit.Texture != null) return hit;
        float missUntil;
        if (MissUntil.TryGetValue(key, out missUntil) && Time.unscaledTime < missUntil) return null;
        Scan();
        if (atlases == null || getSprite == null) return null;
        foreach (UnityEngine.Object o in atlases)
        {
            if (o == null || o.name.IndexOf(atlasName, StringComparison.OrdinalIgnoreCase) < 0) continue;
            object sprite;
            try { sprite = getSprite.Invoke(o, new object[] { spriteName }); }
            catch { continue; }
            if (sprite == null) continue;
            // The texture comes from spriteMaterial, then material, and finally from a texture
            // member when neither is a Material.
            object material = Member(o, "spriteMaterial");
            if (material == null) material = Member(o, "material");
            Texture tex = material is Material ? ((Material)material).mainTexture : Member(o, "texture") as Texture;
            if (tex == null) continue;
            // A missing coordinate reads as 0. A missing width or height is rejected on the next
            // line.
            int x = Number(sprite, "x"), y = Number(sprite, "y"), w = Number(sprite, "width"), h = Number(sprite, "height");
            if (w <= 0 || h <= 0 || tex.width < 1 || tex.height < 1) continue;
            // The code flips y because it treats sprite y as measured from the top, while texture
            // coordinates start at the bottom. Example: a 1024x1024 texture with sprite x=128,
            // y=256, w=64, h=64 gives Rect(0.125, 1-320/1024=0.6875, 0.0625, 0.0625).
            Icon icon = new Icon
            {
                Texture = tex,
                Uv = new Rect((float)x / tex.width, 1.0f - (float)(y + h) / tex.height, (float)w / tex.width, (float)h / tex.height)
            };
            Cache[key] = icon;
            return icon;
        }
        // A miss is recorded only after the atlases were actually searched. The early returns
        // above do not block retries.
        MissUntil[key] = Time.unscaledTime + 2.0f;
        return null;
    }

    /// <summary>
    /// Paints only on Repaint, and returns true for every other event so callers skip their
    /// fallback drawing then. A false result means no sprite was found and the caller should draw
    /// its own substitute.
    /// </summary>
    public static bool Draw(string atlasName, string spriteName, Rect rect, Color tint)
    {
        if (Event.current.type != EventType.Repaint) return true;
        Icon icon = Resolve(atlasName, spriteName);
        if (icon == null) return false;
        // GUI.color is global, so the tint is restored right after drawing to keep later GUI calls
        // unaffected.
        Color old = GUI.color;
        GUI.color = tint;
        GUI.DrawTextureWithTexCoords(rect, icon.Texture, icon.Uv, true);
        GUI.color = old;
        return true;
    }

    /// <summary>
    /// Chooses the icon name in this order: the item class's GetIconName(), then its Properties
    /// "CustomIcon" string, then the item name itself. Any reflection or lookup exception falls
    /// through to the item name.
    /// </summary>
    public static string ItemIconName(string item)
    {
        try
        {
            ItemValue value = ItemClass.GetItem(item, false);
            object itemClass = value == null ? null : value.ItemClass;
            if (itemClass != null)
            {
                MethodInfo named = itemClass.GetType().GetMethod("GetIconName", Members, null, Type.EmptyTypes, null);
                string iconName = named == null ? null : named.Invoke(itemClass, null) as string;
                if (!string.IsNullOrEmpty(iconName)) return iconName;
                object properties = Member(itemClass, "Properties");
                if (properties != null)
                {
                    MethodInfo getString = properties.GetType().GetMethod("GetString", Members, null, new Type[] { typeof(string) }, null);
                    if (getString != null)
                    {
                        string custom = getString.Invoke(properties, new object[] { "CustomIcon" }) as string;
                        if (!string.IsNullOrEmpty(custom)) return custom;
                    }
                }
            }
        }
        catch { }
        return item;
    }
}

/// <summary>
/// Holds the open state for a single bowl window. owner being non-null means the window is showing,
/// and every per-frame method returns early while it is null.
/// </summary>
public sealed class WolfPetBowlInventoryPanel : MonoBehaviour
{
    /// <summary>
    /// Slot backgrounds are chosen in Slot: the hover color takes priority over the valid color,
    /// and the valid color over the empty one.
    /// </summary>
    private static readonly Color Backdrop = new Color(0.055f, .065f, .075f, 0.98f);
    private static readonly Color Header = new Color(.16f, .19f, .22f, .98f);
    private static readonly Color Frame = new Color(.37f, .39f, .40f, 1f);
    private static readonly Color EmptySlot = new Color(.20f, .22f, .24f, 1f);
    private static readonly Color ValidSlot = new Color(.26f, .29f, .30f, 1f);
    private static readonly Color DisabledSlot = new Color(.13f, .14f, .15f, 1f);
    private static readonly Color HoverSlot = new Color(.49f, .47f, .36f, 1f);
    /// <summary>
    /// The backpack shows 9 columns by 5 rows, so one page holds 45 slots.
    /// </summary>
    private const int BagColumns = 9, BagRows = 5, BagPageSize = BagColumns * BagRows;
    /// <summary>
    /// Created lazily by Open and kept across scene loads. Every Open call reuses it.
    /// </summary>
    private static WolfPetBowlInventoryPanel instance;
    private EntityPlayerLocal owner;
    private Vector3i pos;
    private bool water;
    private int bagPage;
    private string feedback = "", draggedItem = "";
    private GUIStyle titleStyle, sectionStyle, quantityStyle, smallStyle, tooltipStyle, glyphStyle, buttonStyle;
    private float feedbackUntil;
    /// <summary>
    /// Drag state is captured when the drag starts. draggedBagSlot is an absolute backpack index
    /// across pages, not an index within the visible page.
    /// </summary>
    private bool dragging, fromBag;
    private int draggedBagSlot, draggedQuantity;

    /// <summary>
    /// Reuses the singleton for each opening. Opening again while already open retargets it to the
    /// new bowl, resets to backpack page 0 and clears any drag or feedback.
    /// </summary>
    public static void Open(EntityPlayerLocal player, Vector3i bowl, bool water)
    {
        if (player == null) return;
        if (instance == null)
        {
            // DontDestroyOnLoad keeps the host, and so the static instance reference, alive when
            // scenes change.
            GameObject host = new GameObject("WolfPet_BowlInventory");
            UnityEngine.Object.DontDestroyOnLoad(host);
            instance = host.AddComponent<WolfPetBowlInventoryPanel>();
        }
        // Reinitialize the singleton only when it belongs to this player or
        // another WolfPet modal is not already foreground.
        if (WolfPetModalInput.Active && instance.owner == null) return;
        instance.owner = player; instance.pos = bowl; instance.water = water; instance.bagPage = 0;
        instance.dragging = false; instance.feedback = ""; instance.feedbackUntil = 0;
        // The modal input lock is taken after all fields are set, so the first OnGUI pass sees a
        // complete state.
        WolfPetModalInput.Acquire(instance, player);
    }

    /// <summary>
    /// Clearing owner first stops Update and OnGUI from drawing. The modal input lock is then
    /// handed back.
    /// </summary>
    private void Close() { owner = null; dragging = false; draggedItem = ""; WolfPetModalInput.Release(this); }
    /// <summary>
    /// If the host is disabled while the window is open, the modal input lock is still released.
    /// </summary>
    private void OnDisable() { if (owner != null) Close(); }

    /// <summary>
    /// Each frame, keeps the cursor available while open. Escape is passed to SwallowEscape before
    /// the window closes.
    /// </summary>
    private void Update()
    {
        if (owner == null) return;
        WolfPetModalInput.KeepCursor();
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            WolfPetModalInput.SwallowEscape();
            Close();
        }
    }

    /// <summary>
    /// Draws a solid tinted rectangle by tinting the white texture, then restores GUI.color.
    /// </summary>
    private static void Fill(Rect rect, Color color)
    {
        Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
    }

    /// <summary>
    /// All four strips lie inside r. A 2-pixel line therefore takes 2 pixels off each edge, and the
    /// outer size stays unchanged.
    /// </summary>
    private static void Border(Rect r, Color color, float line = 1)
    {
        Fill(new Rect(r.x, r.y, r.width, line), color);
        Fill(new Rect(r.x, r.yMax - line, r.width, line), color);
        Fill(new Rect(r.x, r.y, line, r.height), color);
        Fill(new Rect(r.xMax - line, r.y, line, r.height), color);
    }

    /// <summary>
    /// Builds the styles only once. GUI.skin can only be read inside OnGUI, so this runs from OnGUI
    /// rather than from Awake. The derived styles copy the ones built before them.
    /// </summary>
    private void PrepareStyles()
    {
        if (titleStyle != null) return;
        titleStyle = new GUIStyle(GUI.skin.label); titleStyle.fontSize = 21; titleStyle.fontStyle = FontStyle.Bold;
        titleStyle.normal.textColor = Color.white; titleStyle.alignment = TextAnchor.MiddleLeft;
        sectionStyle = new GUIStyle(titleStyle); sectionStyle.fontSize = 16;
        quantityStyle = new GUIStyle(GUI.skin.label); quantityStyle.alignment = TextAnchor.LowerRight;
        quantityStyle.fontSize = 15; quantityStyle.fontStyle = FontStyle.Bold;
        quantityStyle.normal.textColor = Color.white;
        smallStyle = new GUIStyle(GUI.skin.label); smallStyle.fontSize = 12;
        smallStyle.normal.textColor = new Color(.85f, .87f, .86f, 1f); smallStyle.alignment = TextAnchor.MiddleLeft;
        tooltipStyle = new GUIStyle(smallStyle); tooltipStyle.fontSize = 14; tooltipStyle.wordWrap = true;
        tooltipStyle.normal.textColor = Color.white;
        glyphStyle = new GUIStyle(GUI.skin.label); glyphStyle.alignment = TextAnchor.MiddleCenter;
        glyphStyle.fontSize = 23; glyphStyle.fontStyle = FontStyle.Bold;
        glyphStyle.normal.textColor = new Color(.82f, .85f, .86f, 1f);
        buttonStyle = new GUIStyle(GUI.skin.button); buttonStyle.fontSize = 13; buttonStyle.fontStyle = FontStyle.Bold;
        buttonStyle.normal.textColor = Color.white;
    }

    /// <summary>
    /// An empty, zero-count or unresolved item counts as no stack.
    /// </summary>
    private static bool HasStack(ItemStack stack)
    {
        return stack != null && stack.count > 0 && stack.itemValue != null && stack.itemValue.ItemClass != null;
    }

    private static string ItemKey(ItemStack stack)
    {
        if (!HasStack(stack)) return "";
        return stack.itemValue.ItemClass.GetItemName();
    }

    /// <summary>
    /// Removes the first matching prefix, but only if more than two characters remain after it.
    /// Underscores and hyphens become spaces, and a space is inserted before a capital that follows
    /// a lowercase letter or a digit. Example: "foodCanBeef" becomes "CanBeef" and then "Can Beef".
    /// "food" alone keeps its prefix because it is too short.
    /// </summary>
    private static string Pretty(string key)
    {
        if (string.IsNullOrEmpty(key)) return "Item";
        string stripped = key;
        string[] prefixes = { "resource", "drink", "food", "drug", "ammo", "wolfpet", "melee", "gun", "tool", "mod" };
        for (int i = 0; i < prefixes.Length; i++)
        {
            string prefix = prefixes[i];
            if (stripped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && stripped.Length > prefix.Length + 2)
            {
                stripped = stripped.Substring(prefix.Length);
                break;
            }
        }
        StringBuilder sb = new StringBuilder();
        char previous = ' ';
        foreach (char c in stripped)
        {
            if (c == '_' || c == '-') { sb.Append(' '); previous = ' '; continue; }
            if (char.IsUpper(c) && previous != ' ' && (char.IsLower(previous) || char.IsDigit(previous))) sb.Append(' ');
            sb.Append(c);
            previous = c;
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Prefers the bowl's own label for one of its accepted choices. Any other item gets the
    /// prettified internal name.
    /// </summary>
    private string Label(string key)
    {
        for (int i = 0; i < WolfPetBowls.ChoicesCount(water); i++)
            if (WolfPetBowls.ChoiceName(water, i) == key) return WolfPetBowls.ChoiceLabel(water, i);
        return Pretty(key);
    }

    /// <summary>
    /// The message replaces the footer hint for 4 seconds of unscaled time.
    /// </summary>
    private void Message(string message)
    {
        feedback = message;
        feedbackUntil = Time.unscaledTime + 4f;
    }

    /// <summary>
    /// Picks how many items a gesture moves. A right click moves 1, Ctrl moves half rounded up, and
    /// anything else moves the whole count. Example: 7 with Ctrl gives 4, and 1 with Ctrl gives 1.
    /// A total below 1 gives 0, which StartDrag ignores.
    /// </summary>
    private int Request(int total, Event evt)
    {
        if (total < 1) return 0;
        if (evt.button == 1) return 1;
        if (evt.control) return Mathf.Max(1, (total + 1) / 2);
        return total;
    }

    /// <summary>
    /// Passes the absolute backpack slot along with the item name. A zero result is reported as a
    /// failure with several possible causes.
    /// </summary>
    private void PutFromBag(int index, string item, int quantity)
    {
        int moved = WolfPetBowls.DepositFromBagSlot(owner, pos, water, index, item, quantity);
        if (moved > 0) Message("Stored " + moved + " x " + Label(item));
        else Message("Cannot store: item not supported, bowl full or bag changed.");
    }

    private void TakeFromBowl(string item, int quantity)
    {
        int moved = WolfPetBowls.Withdraw(owner, pos, water, item, quantity);
        if (moved > 0) Message("Returned " + moved + " x " + Label(item));
        else Message("Cannot withdraw. Make room in your backpack first.");
    }

    /// <summary>
    /// A drag with no item or a zero quantity is never started, so a drop always carries at least
    /// one item.
    /// </summary>
    private void StartDrag(bool bag, int slot, string item, int quantity)
    {
        if (quantity < 1 || string.IsNullOrEmpty(item)) return;
        dragging = true; fromBag = bag; draggedBagSlot = slot; draggedItem = item; draggedQuantity = quantity;
    }

    /// <summary>
    /// Padding is 10% of the cell, but never less than 5 pixels. For example, a 60-pixel cell gets
    /// 6 pixels of padding and a 48-pixel icon. When the atlas has no sprite, a "?" glyph is drawn
    /// instead.
    /// </summary>
    private static void Icon(string key, Rect cell, float alpha, bool ghost)
    {
        if (string.IsNullOrEmpty(key)) return;
        float pad = Mathf.Max(5f, cell.width * .10f);
        Rect ir = new Rect(cell.x + pad, cell.y + pad, cell.width - pad * 2f, cell.height - pad * 2f);
        string icon = WolfPetAtlas.ItemIconName(key);
        Color tint = ghost ? new Color(.68f, .72f, .73f, alpha) : new Color(1f, 1f, 1f, alpha);
        if (!WolfPetAtlas.Draw("ItemIconAtlas", icon, ir, tint) && Event.current.type == EventType.Repaint)
            GUI.Label(new Rect(cell.x, cell.y + 4f, cell.width, cell.height - 8f), "?", instance.glyphStyle);
    }

    /// <summary>
    /// Draws the background, a 2-pixel border and a light top strip. Ghost icons are dimmed to 0.24
    /// alpha. The count is drawn twice, with a black copy 1 pixel down-right acting as a shadow.
    /// </summary>
    private void Slot(Rect r, string item, int count, bool available, bool highlighted, bool ghost)
    {
        Fill(r, highlighted ? HoverSlot : available ? ValidSlot : EmptySlot);
        Border(r, new Color(.47f, .49f, .51f, 1f), 2);
        Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, 2), new Color(.57f, .59f, .61f, .65f));
        if (!string.IsNullOrEmpty(item)) Icon(item, r, ghost ? .24f : 1f, ghost);
        if (count > 0)
        {
            Rect q = new Rect(r.x + 3, r.yMax - 23, r.width - 7, 20);
            GUI.Label(new Rect(q.x + 1, q.y + 1, q.width, q.height), count.ToString(), ShadowStyle());
            GUI.Label(q, count.ToString(), quantityStyle);
        }
    }

    private GUIStyle shadowCount;
    /// <summary>
    /// Only Slot calls this, and Slot runs after PrepareStyles within the same OnGUI pass, so
    /// quantityStyle already exists when it is copied.
    /// </summary>
    private GUIStyle ShadowStyle()
    {
        if (shadowCount == null)
        {
            shadowCount = new GUIStyle(quantityStyle);
            shadowCount.normal.textColor = Color.black;
        }
        return shadowCount;
    }

    /// <summary>
    /// Runs once per GUI event (layout, repaint, input), and on every event it rechecks the world,
    /// the bowl stock and the backpack. A negative stock, a missing world or an unreadable backpack
    /// closes the window. The last two cases also show a toast.
    /// </summary>
    private void OnGUI()
    {
        if (owner == null) return;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) { Close(); return; }
        int stored = WolfPetBowls.Portions(world, pos, water);
        if (stored < 0) { Close(); WolfPetCareToast.Show("Bowl no longer available", false); return; }
        Bag bag = WolfPetK23G1C.PlayerBagForBowls(owner);
        if (bag == null || bag.ItemGrid == null) { Close(); WolfPetCareToast.Show("Backpack not accessible", false); return; }

        // A lower GUI.depth draws on top of other OnGUI scripts, so the panel covers other IMGUI
        // overlays.
        GUI.depth = -1100;
        // Keep the cursor real and push gameplay behind the dimmer. Without this,
        // some builds/HUDs do not present a clickable cursor reliably.
        WolfPetModalInput.KeepCursor();
        WolfPetModalInput.DrawDimBackground();
        PrepareStyles();
        // The panel is up to 880 by 755 pixels and shrinks to keep at least 12 pixels of margin on
        // each side. It is centered on screen.
        float width = Mathf.Min(880, Screen.width - 24), height = Mathf.Min(755, Screen.height - 24);
        Rect panel = new Rect((Screen.width - width) * .5f, (Screen.height - height) * .5f, width, height);
        Fill(panel, Backdrop);
        Border(panel, Frame, 2);
        Rect header = new Rect(panel.x + 2, panel.y + 2, width - 4, 54);
        if (!WolfPetAtlas.Draw("UIAtlas", "ui_game_panel_header", header, Color.white)) Fill(header, Header);
        Fill(new Rect(panel.x + 3, header.yMax - 1, width - 6, 2), new Color(.50f, .51f, .50f, 1));
        GUI.Label(new Rect(panel.x + 24, header.y + 8, width - 190, 40), water ? "WATER BOWL" : "FOOD BOWL", titleStyle);
        GUI.Label(new Rect(panel.x + width - 205, header.y + 14, 125, 30), stored + " / " + WolfPetBowls.Capacity, sectionStyle);
        if (GUI.Button(new Rect(panel.xMax - 54, header.y + 8, 40, 36), "X", buttonStyle)) { Close(); return; }

        float gap = 4;
        // Slot size is first fitted to the height and clamped to 44..70. Example: a 755-pixel
        // height gives (755-346)/6 = 68.2. The next line caps it by width: 880 gives 820/9-4 =
        // 87.1, so the size stays 68.2. On narrow screens the width cap can push it below 44.
        float slotSize = Mathf.Min(70, Mathf.Max(44, (height - 346) / 6f));
        // Keep both full grids inside the panel instead of clipping the right
        // column.
        slotSize = Mathf.Min(slotSize, (width - 60) / BagColumns - gap);
        float step = slotSize + gap;
        float left = panel.x + 26, bowlY = header.yMax + 58;
        // The backpack grid starts 85 pixels below the bowl row, which leaves room for its section
        // title.
        float bagY = bowlY + slotSize + 85;
        float bagWidth = BagColumns * step - gap;
        Rect bowlRect = new Rect(left, bowlY, 4 * step - gap, slotSize);
        Rect bagRect = new Rect(left, bagY, bagWidth, BagRows * step - gap);
        GUI.Label(new Rect(left, bowlY - 37, 320, 30), "BOWL STORAGE", sectionStyle);
        GUI.Label(new Rect(left + 340, bowlY - 34, Mathf.Max(90, width - 410), 25), "Capacity: 64 items total", smallStyle);
        GUI.Label(new Rect(left, bagY - 36, 300, 30), "BACKPACK", sectionStyle);

        Event e = Event.current;
        // Any MouseUp ends a drag. Items move only when the release is over the opposite grid.
        // Releasing anywhere else cancels without moving anything.
        if (e.type == EventType.MouseUp && dragging)
        {
            if (fromBag && bowlRect.Contains(e.mousePosition)) PutFromBag(draggedBagSlot, draggedItem, draggedQuantity);
            else if (!fromBag && bagRect.Contains(e.mousePosition)) TakeFromBowl(draggedItem, draggedQuantity);
            dragging = false; draggedItem = ""; e.Use();
        }

        string hoverText = ""; int hoverCount = 0;
        int choiceCount = WolfPetBowls.ChoicesCount(water);
        // Shows one slot per item the bowl accepts, including empty ones, which are drawn as ghost
        // icons with no count. The drop zone defined above spans four slots.
        for (int i = 0; i < choiceCount; i++)
        {
            string item = WolfPetBowls.ChoiceName(water, i);
            int count = WolfPetBowls.Stored(world, pos, water, item);
            Rect r = new Rect(left + i * step, bowlY, slotSize, slotSize);
            bool hover = r.Contains(e.mousePosition);
            Slot(r, item, count, true, hover, count == 0);
            if (hover) { hoverText = Label(item); hoverCount = count; }
            // Shift moves the whole stored amount back to the backpack, and a right click moves
            // one. A left click starts a drag sized by Request, so Ctrl drags half.
            if (count > 0 && e.type == EventType.MouseDown && hover)
            {
                if (e.shift) TakeFromBowl(item, count);
                else if (e.button == 1) TakeFromBowl(item, 1);
                else if (e.button == 0) StartDrag(false, i, item, Request(count, e));
                e.Use();
            }
        }

        // This is a ceiling division with a minimum of one page. Example: 60 slots gives
        // (60+44)/45 = 2 pages. The clamp keeps the current page valid if the backpack shrinks.
        int pageCount = Math.Max(1, (bag.SlotCount + BagPageSize - 1) / BagPageSize);
        bagPage = Mathf.Clamp(bagPage, 0, pageCount - 1);
        if (e.type == EventType.ScrollWheel && bagRect.Contains(e.mousePosition))
        {
            // Scrolling down (positive delta y) moves forward one page, clamped to the first and
            // last pages.
            bagPage = Mathf.Clamp(bagPage + (e.delta.y > 0 ? 1 : -1), 0, pageCount - 1);
            e.Use();
        }
        for (int i = 0; i < BagPageSize; i++)
        {
            // Converts the on-page cell to an absolute slot. Example: page 1, cell 3 gives 48.
            // Cells past SlotCount on the last page are drawn empty.
            int slotIndex = bagPage * BagPageSize + i;
            int row = i / BagColumns, column = i % BagColumns;
            Rect r = new Rect(left + column * step, bagY + row * step, slotSize, slotSize);
            ItemStack stack = slotIndex < bag.SlotCount ? bag.ItemGrid.GetItem(slotIndex) : null;
            bool filled = HasStack(stack);
            string item = ItemKey(stack);
            int count = filled ? stack.count : 0;
            // A filled slot the bowl does not accept gets the empty-slot color, and clicking it
            // only shows a message.
            bool available = filled && WolfPetBowls.CanStore(water, item);
            bool hover = r.Contains(e.mousePosition);
            Slot(r, filled ? item : "", count, available, hover, false);
            if (hover)
            {
                if (filled) { hoverText = Label(item); hoverCount = count; }
            }
            // Uses the same gestures as the bowl row, but moves items from this slot into the bowl
            // using its absolute index.
            if (filled && e.type == EventType.MouseDown && hover)
            {
                if (!available) Message("This item does not belong in this bowl.");
                else if (e.shift) PutFromBag(slotIndex, item, count);
                else if (e.button == 1) PutFromBag(slotIndex, item, 1);
                else if (e.button == 0) StartDrag(true, slotIndex, item, Request(count, e));
                e.Use();
            }
        }

        float pageY = bagRect.yMax + 13;
        // The buttons step one page and stop at the first and last pages. They do not wrap around.
        if (GUI.Button(new Rect(left, pageY, 78, 33), "<", buttonStyle)) bagPage = Math.Max(0, bagPage - 1);
        GUI.Label(new Rect(left + 90, pageY, 130, 32), "Page " + (bagPage + 1) + " / " + pageCount, smallStyle);
        if (GUI.Button(new Rect(left + 210, pageY, 78, 33), ">", buttonStyle)) bagPage = Math.Min(pageCount - 1, bagPage + 1);

        float footerY = panel.yMax - 71;
        Fill(new Rect(panel.x + 3, footerY - 9, width - 6, 1), Frame);
        // A recent Message replaces the control hint until feedbackUntil passes.
        GUI.Label(new Rect(left, footerY, width - 55, 22), Time.unscaledTime < feedbackUntil ? feedback : "Drag stack between bag and bowl  |  Right click: 1  |  Ctrl+drag: half  |  Shift+click: quick move", smallStyle);
        GUI.Label(new Rect(left, footerY + 24, width - 65, 20), "Only suitable food / drinks  |  Wolves consume one item at a time", smallStyle);

        // The tooltip is drawn only on Repaint and never while dragging. Its position is clamped
        // so the 212-pixel box keeps a 16-pixel margin from the right screen edge.
        if (!string.IsNullOrEmpty(hoverText) && !dragging && e.type == EventType.Repaint)
        {
            Vector2 mpos = e.mousePosition;
            Rect tipRect = new Rect(Mathf.Min(mpos.x + 16, Screen.width - 228), Mathf.Min(mpos.y + 18, Screen.height - 48), 212, 35);
            Fill(tipRect, new Color(.085f, .09f, .10f, .99f));
            Border(tipRect, Frame, 1);
            GUI.Label(new Rect(tipRect.x + 10, tipRect.y + 5, tipRect.width - 16, 25), hoverText + (hoverCount > 0 ? "  x" + hoverCount : ""), tooltipStyle);
        }
        // The drag preview follows the cursor with an offset. It is drawn last, so it appears
        // above the grids and the tooltip.
        if (dragging && e.type == EventType.Repaint)
        {
            Rect p = new Rect(e.mousePosition.x + 12, e.mousePosition.y + 8, 55, 55);
            Fill(p, new Color(.13f, .15f, .16f, .92f));
            Border(p, Frame, 1);
            Icon(draggedItem, p, .92f, false);
            GUI.Label(new Rect(p.x, p.yMax - 23, p.width - 4, 20), draggedQuantity.ToString(), quantityStyle);
        }
    }
}

/// <summary>
/// Shared behavior for both bowl blocks. Water selects food or water mode, and every command and
/// stock read passes that flag to WolfPetBowls.
/// </summary>
public abstract class BlockWolfPetBowlBase : Block
{
    protected abstract bool Water { get; }
    public override bool HasBlockActivationCommands(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing) { return true; }
    /// <summary>
    /// Always offers open and info. Pickup is offered only when the block allows it.
    /// </summary>
    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing)
    {
        System.Collections.Generic.List<BlockActivationCommand> cmds = new System.Collections.Generic.List<BlockActivationCommand>();
        cmds.Add(new BlockActivationCommand("wolfpet_bowl_open", "book", true));
        cmds.Add(new BlockActivationCommand("wolfpet_bowl_info", "book", true));
        if (CanPickup) cmds.Add(new BlockActivationCommand("wolfpet_bowl_pickup", "hand", true));
        return cmds.ToArray();
    }
    /// <summary>
    /// Shows the stock as "n/64", or "?" when there is no world or the stock read returns a
    /// negative value.
    /// </summary>
    public override string GetActivationText(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing)
    {
        World w = GameManager.Instance == null ? null : GameManager.Instance.World;
        int p = w == null ? -1 : WolfPetBowls.Portions(w, pos, Water);
        return (Water ? "Water" : "Food") + " Bowl (" + (p < 0 ? "?" : p.ToString()) + "/" + WolfPetBowls.Capacity + ")";
    }
    public override bool OnBlockActivated(string command, WorldBase world, Vector3i pos, BlockValue value, EntityPlayerLocal player)
    {
        // "wolfpet_bowl_refill" is handled the same way as open, even though it is not among the
        // offered commands.
        if (command == "wolfpet_bowl_open" || command == "wolfpet_bowl_refill")
        {
            WolfPetBowls.Open(player, pos, Water);
            return true;
        }
        if (command == "wolfpet_bowl_info")
        {
            World w = GameManager.Instance == null ? null : GameManager.Instance.World;
            int p = w == null ? -1 : WolfPetBowls.Portions(w, pos, Water);
            WolfPetCareToast.Show((Water ? "Water" : "Food") + " Bowl: " + (p < 0 ? "?" : p.ToString()) + "/" + WolfPetBowls.Capacity + " items. Open inventory with E.", p >= 0);
            return true;
        }
        // Pickup goes ahead only when the stock is exactly 0. A negative stock reports a read
        // error, and a positive one asks the player to empty the bowl first. The actual removal is
        // delegated to the base "take" command.
        if (command == "wolfpet_bowl_pickup" || command == "take")
        {
            if (!CanPickup || player == null) return false;
            World w = GameManager.Instance == null ? null : GameManager.Instance.World;
            int p = w == null ? -1 : WolfPetBowls.Portions(w, pos, Water);
            if (p != 0) { WolfPetCareToast.Show(p < 0 ? "Cannot read bowl stock." : "Empty the bowl before picking it up.", false); return true; }
            return base.OnBlockActivated("take", world, pos, value, player);
        }
        return base.OnBlockActivated(command, world, pos, value, player);
    }
    /// <summary>
    /// Drops the bowl record for this position before the base removal runs.
    /// </summary>
    public override void OnBlockRemoved(WorldBase world, Chunk chunk, Vector3i pos, BlockValue value)
    {
        WolfPetBowls.Forget(world, pos);
        base.OnBlockRemoved(world, chunk, pos, value);
    }
}
/// <summary>
/// Concrete food bowl: Water is false, so the bowl works in food mode.
/// </summary>
public class BlockWolfPetFoodBowl : BlockWolfPetBowlBase { protected override bool Water { get { return false; } } }
/// <summary>
/// Concrete water bowl: Water is true, so the bowl works in drink mode.
/// </summary>
public class BlockWolfPetWaterBowl : BlockWolfPetBowlBase { protected override bool Water { get { return true; } } }
