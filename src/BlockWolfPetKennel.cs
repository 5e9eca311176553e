/*
 * Kennel and bed blocks put an info command first in their activation menu and a pickup command
 * last. Pickup is refused when a loaded wolf assigned here belongs to another player. Removing the
 * block detaches its assignments. The info panel is a single persistent IMGUI component: Open
 * points it at a kennel and takes modal input, and each OnGUI frame rebuilds the list of loaded
 * assigned wolves and last-known records. It draws live rows first, then last-known rows, until
 * Escape, the close button or a missing world closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

public class BlockWolfPetKennel : Block
{
    public override bool HasBlockActivationCommands(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing) { return true; }
    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing)
    {
        List<BlockActivationCommand> commands = new List<BlockActivationCommand>();
        BlockActivationCommand[] existing = base.GetBlockActivationCommands(world, value, pos, focusing);
        // The base "take" command and this class's own command ids are filtered out so none of
        // them shows up twice. Pickup is offered instead through the command that checks
        // ownership.
        if (existing != null) foreach (BlockActivationCommand c in existing) if (c.text != "take" && c.text != "wolfpet_kennel_pickup" && c.text != "wolfpet_kennel_info") commands.Add(c);
        // Inserted at index 0 so the info command is always the first entry.
        commands.Insert(0, new BlockActivationCommand("wolfpet_kennel_info", "book", true, false, null));
        if (CanPickup) commands.Add(new BlockActivationCommand("wolfpet_kennel_pickup", "hand", true, false, null));
        return commands.ToArray();
    }
    public override string GetActivationText(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing) { return "Wolf Kennel"; }
    public override bool OnBlockActivated(string command, WorldBase world, Vector3i pos, BlockValue value, EntityPlayerLocal player)
    {
        if (command == "wolfpet_kennel_info") { WolfPetKennelInfoPanel.Open(player, pos); return true; }
        // A plain "take" is routed through the same ownership check before being forwarded to the
        // base as "take".
        if (command == "wolfpet_kennel_pickup" || command == "take")
        {
            if (!CanPickup || player == null) return false;
            // Every loaded wolf assigned to this position must be owned by the player, otherwise a
            // toast is shown and pickup fails.
            foreach (EntityWolfPetK23G1C w in WolfPetHome.AssignedLoadedAt(pos))
                if (!WolfPetK23G1C.IsOwner(w, player))
                { WolfPetCareToast.Show("This kennel belongs to another player's wolf.", false); return false; }
            return base.OnBlockActivated("take", world, pos, value, player);
        }
        return base.OnBlockActivated(command, world, pos, value, player);
    }
    public override void OnBlockRemoved(WorldBase world, Chunk chunk, Vector3i pos, BlockValue value)
    {
        // The base removal runs first, then the assignments at this position are detached.
        base.OnBlockRemoved(world, chunk, pos, value);
        WolfPetHome.DetachAt(pos);
    }
}
/// <summary>
/// A bed behaves exactly like a kennel and differs only in its label.
/// </summary>
public class BlockWolfPetBed : BlockWolfPetKennel { public override string GetActivationText(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing) { return "Wolf Bed"; } }

public sealed class WolfPetKennelInfoPanel : MonoBehaviour
{
    private static WolfPetKennelInfoPanel instance; private EntityPlayerLocal owner; private Vector3i kennel;
    private Vector2 scroll = Vector2.zero; private GUIStyle titleStyle, rowStyle;
    public static void Open(EntityPlayerLocal player, Vector3i position)
    {
        // Created once and kept across scene loads with DontDestroyOnLoad, so one instance serves
        // every kennel.
        if (player == null) return; if (instance == null) { GameObject o = new GameObject("WolfPet_KennelInfo"); UnityEngine.Object.DontDestroyOnLoad(o); instance = o.AddComponent<WolfPetKennelInfoPanel>(); }
        // While another modal holds input, the panel will not open. If the panel itself is already
        // open, calling this again just moves it to the new kennel.
        if (WolfPetModalInput.Active && instance.owner == null) return;
        instance.owner = player; instance.kennel = position; instance.scroll = Vector2.zero; WolfPetModalInput.Acquire(instance, player);
    }
    /// <summary>
    /// A null owner is the closed state that Update and OnGUI check before doing anything.
    /// </summary>
    private void Close() { owner = null; WolfPetModalInput.Release(this); }
    private void OnDisable() { if (owner != null) Close(); }
    private void Update()
    {
        if (owner == null) return; WolfPetModalInput.KeepCursor();
        // Escape is swallowed so the game does not also act on the same key press.
        if (Input.GetKeyDown(KeyCode.Escape)) { WolfPetModalInput.SwallowEscape(); Close(); }
    }
    private void OnGUI()
    {
        if (owner == null) return;
        if (GameManager.Instance == null || GameManager.Instance.World == null) { Close(); return; }
        // The negative depth draws this panel above GUI layers with a higher depth.
        WolfPetModalInput.KeepCursor(); GUI.depth = -1100; WolfPetModalInput.DrawDimBackground();
        float w = Mathf.Min(790f, Screen.width - 40f); float h = Mathf.Min(560f, Screen.height - 70f);
        Rect box = new Rect((Screen.width - w) * .5f, (Screen.height - h) * .5f, w, h); GUI.Box(box, GUIContent.none);
        // Styles are built lazily here because GUI.skin can only be read during OnGUI.
        if (titleStyle == null) { titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft }; titleStyle.normal.textColor = Color.white; rowStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = false }; rowStyle.normal.textColor = Color.white; }
        List<EntityWolfPetK23G1C> loaded = WolfPetHome.AssignedLoadedAt(kennel);
        loaded.Sort(delegate(EntityWolfPetK23G1C a, EntityWolfPetK23G1C b) { return string.Compare(WolfPetOrders.WolfLabel(a), WolfPetOrders.WolfLabel(b), StringComparison.OrdinalIgnoreCase); });
        HashSet<int> ids = new HashSet<int>(); foreach (EntityWolfPetK23G1C x in loaded) ids.Add(x.entityId);
        List<WolfPetLastKnown.KennelRecord> last = WolfPetLastKnown.CachedAssignedAt(owner, kennel);
        // Last-known records for wolves that are loaded are removed, so each wolf is listed once,
        // as a live row.
        last.RemoveAll(delegate (WolfPetLastKnown.KennelRecord record) { return ids.Contains(record.Id); });
        last.Sort(delegate (WolfPetLastKnown.KennelRecord a, WolfPetLastKnown.KennelRecord b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
        GUI.Label(new Rect(box.x + 20f, box.y + 16f, w - 40f, 32f), "WOLF HOME  |  INFO", titleStyle);
        GUI.Label(new Rect(box.x + 20f, box.y + 56f, w - 40f, 28f), "Loaded: " + loaded.Count + "   |   Last-known distant: " + last.Count, rowStyle);
        // Columns are fractions of the inner width. At w = 790, lw is 712, so status starts near
        // 192, food near 370, water near 456 and pregnancy near 541.
        float lw = w - 78f; float statusX = lw * .27f; float foodX = lw * .52f, waterX = lw * .64f, pregnancyX = lw * .76f;
        GUI.Label(new Rect(box.x + 31f, box.y + 91f, lw * .30f, 23f), "WOLF", rowStyle);
        GUI.Label(new Rect(box.x + 31f + statusX, box.y + 91f, lw * .25f, 23f), "ORDER / STATUS", rowStyle);
        GUI.Label(new Rect(box.x + 31f + foodX, box.y + 91f, lw * .16f, 23f), "FOOD", rowStyle);
        GUI.Label(new Rect(box.x + 31f + waterX, box.y + 91f, lw * .11f, 23f), "WATER", rowStyle);
        GUI.Label(new Rect(box.x + 31f + pregnancyX, box.y + 91f, lw * .23f, 23f), "PREGNANCY", rowStyle);
        Rect area = new Rect(box.x + 20f, box.y + 122f, w - 40f, h - 195f);
        // Each row is 42 pixels, and the content is never shorter than the view. At least one row
        // is counted so the empty message still fits.
        int rows = Math.Max(1, loaded.Count + last.Count); scroll = GUI.BeginScrollView(area, scroll, new Rect(0f, 0f, lw, Mathf.Max(area.height, rows * 42f + 8f)));
        if (loaded.Count + last.Count == 0) GUI.Label(new Rect(10f, 8f, lw - 20f, 35f), "No known wolves assigned to this home.", rowStyle);
        for (int i = 0; i < loaded.Count; i++)
        {
            // Names longer than 21 characters are cut to 20 characters plus "...".
            EntityWolfPetK23G1C wolf = loaded[i]; string name = WolfPetOrders.WolfLabel(wolf); if (name.Length > 21) name = name.Substring(0, 20) + "...";
            // The status is chosen in this order: downed, heading home, Follow mode,
            // Free mode, and otherwise stay. A staying wolf within 6 m of its kennel (36
            // is 6 squared) counts as at home.
            string status = wolf.WolfPetDowned ? "Downed" : WolfPetHome.IsHeadingHome(wolf.entityId) ? "Going Home" : wolf.WolfPetCommand == (int)WolfPetK23G1C.Mode.Follow ? "Follow" : wolf.WolfPetCommand == (int)WolfPetK23G1C.Mode.Free ? "Free" : ((wolf.position - wolf.WolfPetKennelPos).sqrMagnitude <= 36f ? "Stay / At Home" : "Stay / Away");
            int food = Mathf.RoundToInt(Mathf.Clamp(wolf.WolfPetHunger, 0f, 100f)); int water = Mathf.RoundToInt(Mathf.Clamp(wolf.WolfPetThirst, 0f, 100f)); int y = i * 42;
            GUI.Box(new Rect(0f, y, lw - 3f, 38f), GUIContent.none); GUI.Label(new Rect(10f, y + 4f, statusX - 14f, 30f), name, rowStyle); GUI.Label(new Rect(statusX, y + 4f, foodX - statusX - 8f, 30f), status, rowStyle);
            // Food and water below 25 are tinted orange, and the previous color is restored after
            // each label.
            Color old = GUI.color; if (food < 25) GUI.color = new Color(1f, .62f, .35f, 1f); GUI.Label(new Rect(foodX, y + 4f, waterX - foodX - 8f, 30f), food + "%", rowStyle); GUI.color = old;
            if (water < 25) GUI.color = new Color(1f, .62f, .35f, 1f); GUI.Label(new Rect(waterX, y + 4f, pregnancyX - waterX - 6f, 30f), water + "%", rowStyle); GUI.color = old;
            // Pregnancy applies only to sex 2, and a gestation value of 0 or more counts as
            // pregnant and is tinted green.
            string pregnancy = wolf.WolfPetSex != 2 ? "N/A" : (wolf.WolfPetGestationSeconds >= 0f ? "PREGNANT" : "NO"); if (wolf.WolfPetSex == 2 && wolf.WolfPetGestationSeconds >= 0f) GUI.color = new Color(.62f, 1f, .78f, 1f);
            GUI.Label(new Rect(pregnancyX, y + 4f, lw - pregnancyX - 6f, 30f), pregnancy, rowStyle); GUI.color = old;
        }
        for (int i = 0; i < last.Count; i++)
        {
            // Last-known rows continue below the live rows, and a null name is shown as "Unknown".
            int y = (loaded.Count + i) * 42; WolfPetLastKnown.KennelRecord record = last[i]; string name = record.Name ?? "Unknown"; if (name.Length > 21) name = name.Substring(0, 20) + "...";
            GUI.Box(new Rect(0f, y, lw - 3f, 38f), GUIContent.none); GUI.Label(new Rect(10f, y + 4f, statusX - 14f, 30f), name, rowStyle); GUI.Label(new Rect(statusX, y + 4f, foodX - statusX - 8f, 30f), record.Downed ? "LAST Downed" : "LAST", rowStyle);
            // Saved records carry no live food, water or pregnancy values, so those columns show
            // "--".
            GUI.Label(new Rect(foodX, y + 4f, waterX - foodX - 8f, 30f), "--", rowStyle); GUI.Label(new Rect(waterX, y + 4f, pregnancyX - waterX - 6f, 30f), "--", rowStyle);
            GUI.Label(new Rect(pregnancyX, y + 4f, lw - pregnancyX - 6f, 30f), "--", rowStyle);
        }
        GUI.EndScrollView(); GUI.Label(new Rect(box.x + 20f, box.y + h - 62f, w - 155f, 28f), "LAST = saved assignment (not live state)", rowStyle);
        if (GUI.Button(new Rect(box.x + w - 126f, box.y + h - 64f, 105f, 42f), "CLOSE")) Close();
    }
}
