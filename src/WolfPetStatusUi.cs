/*
 * Draws one persistent IMGUI modal dashboard for a tamed wolf and sends its buttons and keys to
 * the wolf's care, command, home, breeding, rename and release routines. Open creates or reuses a
 * single static instance, records the cursor state once, points the instance at the wolf and
 * resets every pending sub-state. Each OnGUI pass first checks that the wolf still exists in the
 * world and still belongs to the local owner, and closes if not. It then handles Escape, R and
 * Enter, and finally lays out a fixed 1130×665 design scaled to the screen. While a rename or
 * release prompt is active, it replaces the tab content. Close clears the target and restores the
 * cursor, and after that OnGUI and LateUpdate do nothing until the next Open.
 */
using System;
using UnityEngine;

/// <summary>
/// Lives on its own GameObject that survives scene loads. The same component is reused for every
/// wolf, so all per-wolf state is reset in Open and Close.
/// </summary>
public class WolfPetStatusUi : MonoBehaviour
{
    /// <summary>
    /// Shared single instance, created lazily by Open and reused while it exists.
    /// </summary>
    private static WolfPetStatusUi instance;
    /// <summary>
    /// Set on the first Open so the runtime log line is written only once per process.
    /// </summary>
    private static bool runtimeLogged;
    /// <summary>
    /// Wolf being shown. Null means the window is closed, and both OnGUI and LateUpdate return at
    /// once.
    /// </summary>
    private EntityWolfPetK23G1C target;
    /// <summary>
    /// Rename buffer. It is refilled from the wolf's current name on Open and whenever editing
    /// starts, and it goes through CleanWolfName only on save.
    /// </summary>
    private string typed = "";
    private string unclaimPhrase = "";
    /// <summary>
    /// True while the rename panel replaces the tab content. focusPending asks the next draw of the
    /// text field to take keyboard focus once.
    /// </summary>
    private bool editing;
    private bool focusPending;
    /// <summary>
    /// Release confirmation state: unclaimPending shows the prompt, unclaimPhrase holds what was
    /// typed, and unclaimFocusPending focuses its field once.
    /// </summary>
    private bool unclaimPending;
    private bool unclaimFocusPending;
    /// <summary>
    /// Two-step home removal. The first REMOVE HOME press arms this flag until removeHomeUntil,
    /// which is Time.time plus 8 seconds, and a second press inside that window removes the home.
    /// </summary>
    private bool removeHomePending;
    private float removeHomeUntil;
    /// <summary>
    /// Cursor lock and visibility from before the window opened. They are captured only while
    /// cursorStateCaptured is false, so a re-Open over an open window keeps the original values.
    /// </summary>
    private bool cursorStateCaptured;
    private CursorLockMode savedLock;
    private bool savedVisible;
    private GUIStyle titleStyle;
    private GUIStyle textStyle;
    private GUIStyle subtitleStyle;
    /// <summary>
    /// One-pixel texture created in EnsureStyles and destroyed in OnDestroy, as is portrait.
    /// </summary>
    private Texture2D background;
    private Texture2D portrait;
    /// <summary>
    /// Makes sure the portrait file is tried only once per instance, even if loading failed.
    /// </summary>
    private bool portraitLoadAttempted;
    /// <summary>
    /// Selected tab: 0 overview, 1 care, 2 genetics, 3 home. Any other value falls through to the
    /// home tab in OnGUI.
    /// </summary>
    private int dashboardTab;
    private GUIStyle dashboardButton;
    private GUIStyle dashboardTabButton;
    private GUIStyle dashboardLabel;
    private GUIStyle dashboardValue;
    private GUIStyle dashboardTiny;
    private GUIStyle dashboardTitle;
    private GUIStyle dashboardIdentity;

    /// <summary>
    /// Palette shared by all drawing helpers. Panel colours with alpha below 1 let the dimmed
    /// background show slightly through.
    /// </summary>
    private static readonly Color BG = new Color(0.035f, 0.075f, 0.090f, 0.970f);
    private static readonly Color Header = new Color(0.060f, 0.145f, 0.166f, 0.990f);
    private static readonly Color Card = new Color(0.105f, 0.167f, 0.185f, 0.970f);
    private static readonly Color CardDark = new Color(0.067f, 0.118f, 0.132f, 0.970f);
    private static readonly Color Edge = new Color(0.19f, 0.45f, 0.49f, 1f);
    private static readonly Color Cyan = new Color(0.24f, 0.79f, 0.87f, 1f);
    private static readonly Color TextMuted = new Color(0.68f, 0.78f, 0.80f, 1f);
    private static readonly Color Mint = new Color(0.43f, 0.79f, 0.62f, 1f);

    /// <summary>
    /// Does nothing for a null wolf. Reopening while the window is open switches the target in
    /// place and discards any rename or release in progress. It starts on tab 1 when renameNow is
    /// set and on the overview otherwise.
    /// </summary>
    public static void Open(EntityWolfPetK23G1C wolf, bool renameNow = false)
    {
        if (wolf == null) return;
        if (instance == null)
        {
            GameObject ui = new GameObject("WolfPetStatusUi");
            UnityEngine.Object.DontDestroyOnLoad(ui);
            instance = ui.AddComponent<WolfPetStatusUi>();
        }

        // Captures the cursor only when no wolf is shown or the previous capture was restored.
        // This way Close restores the cursor from before the first open, not the modal's own
        // cursor.
        if (instance.target == null || !instance.cursorStateCaptured)
        {
            instance.savedLock = Cursor.lockState;
            instance.savedVisible = Cursor.visible;
            instance.cursorStateCaptured = true;
        }

        instance.target = wolf;
        if (!runtimeLogged)
        {
            runtimeLogged = true;
            Debug.Log("[WolfPet K16k22] STATS_RUNTIME_ACTIVE: discrete traits + stable profile art");
        }
        // Acquire receives the owner cast to EntityPlayerLocal, which is null when FindOwner
        // returns another entity type.
        WolfPetModalInput.Acquire(instance, WolfPetK23G1C.FindOwner(wolf) as EntityPlayerLocal);
        // Prefills the field with the current custom name, or with an empty string when none is
        // set.
        instance.typed = wolf.WolfPetCustomName ?? "";
        instance.editing = renameNow;
        instance.focusPending = renameNow;
        instance.unclaimPending = false;
        instance.unclaimFocusPending = false;
        instance.unclaimPhrase = "";
        instance.removeHomePending = false;
        instance.removeHomeUntil = 0f;
        instance.dashboardTab = renameNow ? 1 : 0;
    }

    /// <summary>
    /// Re-applies the modal cursor every frame after all Update calls, but only while a wolf is
    /// shown.
    /// </summary>
    void LateUpdate()
    {
        if (target == null) return;
        WolfPetModalInput.KeepCursor();
    }

    /// <summary>
    /// Runs when the GameObject is destroyed. It releases the modal input, restores the cursor if
    /// it is still captured, and frees the textures this component created.
    /// </summary>
    void OnDestroy()
    {
        WolfPetModalInput.Release(this);
        RestoreCursor();
        if (background != null) UnityEngine.Object.Destroy(background);
        if (portrait != null) UnityEngine.Object.Destroy(portrait);
    }

    /// <summary>
    /// Restores at most once per capture. Clearing the flag first makes a later call from OnDestroy
    /// after Close do nothing.
    /// </summary>
    private void RestoreCursor()
    {
        if (!cursorStateCaptured) return;
        cursorStateCaptured = false;
        Cursor.lockState = savedLock;
        Cursor.visible = savedVisible;
    }

    /// <summary>
    /// Hides the window without destroying it. The instance, textures and styles stay for the next
    /// Open.
    /// </summary>
    void Close()
    {
        target = null;
        editing = false;
        focusPending = false;
        unclaimPending = false;
        unclaimFocusPending = false;
        unclaimPhrase = "";
        removeHomePending = false;
        removeHomeUntil = 0f;
        WolfPetModalInput.Release(this);
        RestoreCursor();
    }

    /// <summary>
    /// Writes the name only when the wolf's owner is a local player and IsOwner confirms it. Either
    /// way editing ends, so a denied save still returns to the tabs.
    /// </summary>
    void SaveName()
    {
        if (target == null) return;
        EntityPlayerLocal owner = WolfPetK23G1C.FindOwner(target) as EntityPlayerLocal;
        if (owner != null && WolfPetK23G1C.IsOwner(target, owner))
        {
            // Stores the cleaned name, then calls ApplyNativeWolfName with a reason tag.
            target.WolfPetCustomName = WolfPetK23G1C.CleanWolfName(typed);
            WolfPetK23G1C.ApplyNativeWolfName(target, "stats_rename");
        }
        else
        {
            Debug.LogWarning("[WolfPet K2.5F] STATS_RENAME_DENIED: owner not available");
        }
        editing = false;
    }

    /// <summary>
    /// Ignored while renaming, so the two prompts never overlap. It starts with an empty phrase and
    /// requests focus.
    /// </summary>
    private void BeginUnclaim()
    {
        if (target == null || editing) return;
        unclaimPending = true;
        unclaimPhrase = "";
        unclaimFocusPending = true;
    }

    private void CancelUnclaim()
    {
        unclaimPending = false;
        unclaimPhrase = "";
        unclaimFocusPending = false;
    }

    private void ConfirmUnclaim()
    {
        // Requires the exact word RELEASE after trimming, compared case-sensitively. Input such as
        // "release" only logs a warning and leaves the prompt open. This check also covers Enter,
        // which bypasses the disabled button.
        if (!unclaimPending || target == null || !string.Equals((unclaimPhrase ?? "").Trim(), "RELEASE", StringComparison.Ordinal))
        {
            Debug.LogWarning("[WolfPet K2.5J] UNCLAIM_CONFIRM_NOT_READY");
            return;
        }

        // Keeps a local reference because Close clears target.
        EntityWolfPetK23G1C releasedWolf = target;
        EntityPlayerLocal owner = WolfPetK23G1C.FindOwner(releasedWolf) as EntityPlayerLocal;
        bool ok = WolfPetK23G1C.TryUnclaim(releasedWolf, owner);
        // On failure the prompt is dismissed, but the window stays open on the same wolf.
        if (!ok)
        {
            WolfPetCareToast.Show("Could not release wolf. Ownership unchanged.", false);
            CancelUnclaim();
            return;
        }

        WolfPetCareToast.Show("Wolf released. It will stay here and can be claimed again.", true);
        Close();
    }

    /// <summary>
    /// Fills a rectangle by tinting the built-in white texture. GUI.color is restored afterwards so
    /// later controls are not tinted.
    /// </summary>
    private static void Paint(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }

    /// <summary>
    /// Draws four 1-pixel strips just inside the edges. For example, a 100×40 rect at (x, y) gets
    /// strips at y, y+39, x and x+99.
    /// </summary>
    private static void Outline(Rect rect, Color color)
    {
        Paint(new Rect(rect.x, rect.y, rect.width, 1), color);
        Paint(new Rect(rect.x, rect.y + rect.height - 1, rect.width, 1), color);
        Paint(new Rect(rect.x, rect.y, 1, rect.height), color);
        Paint(new Rect(rect.x + rect.width - 1, rect.y, 1, rect.height), color);
    }

    /// <summary>
    /// Built lazily inside OnGUI because GUI.skin is read here. The background texture is checked
    /// on its own, and the style block runs only once, keyed on dashboardButton.
    /// </summary>
    private void EnsureStyles()
    {
        if (background == null)
        {
            background = new Texture2D(1, 1);
            background.SetPixel(0, 0, BG);
            background.Apply();
        }
        if (dashboardButton != null) return;
        dashboardButton = new GUIStyle(GUI.skin.button);
        dashboardButton.fontSize = 15;
        dashboardButton.fontStyle = FontStyle.Bold;
        dashboardButton.alignment = TextAnchor.MiddleCenter;
        // Clearing every state background leaves only the fill that Action paints beneath the
        // button, so the button itself supplies just the text and click handling.
        dashboardButton.normal.background = null;
        dashboardButton.hover.background = null;
        dashboardButton.active.background = null;
        dashboardButton.focused.background = null;
        dashboardButton.normal.textColor = Color.white;
        dashboardButton.hover.textColor = Color.white;
        dashboardButton.active.textColor = Color.white;

        // Each derived style copies its base, so the changes below affect only the copy.
        dashboardTabButton = new GUIStyle(dashboardButton);
        dashboardTabButton.fontSize = 16;
        dashboardLabel = new GUIStyle(GUI.skin.label);
        dashboardLabel.fontSize = 15;
        dashboardLabel.normal.textColor = TextMuted;
        dashboardValue = new GUIStyle(dashboardLabel);
        dashboardValue.fontSize = 20;
        dashboardValue.fontStyle = FontStyle.Bold;
        dashboardValue.normal.textColor = Color.white;
        dashboardTiny = new GUIStyle(dashboardLabel);
        dashboardTiny.fontSize = 12;
        dashboardTitle = new GUIStyle(dashboardValue);
        dashboardTitle.fontSize = 29;
        dashboardIdentity = new GUIStyle(dashboardValue);
        dashboardIdentity.fontSize = 24;

        if (!portraitLoadAttempted)
        {
            portraitLoadAttempted = true;
            try
            {
                // Looks for the portrait relative to the assembly's folder. If the file is
                // missing, portrait stays null and LeftProfile draws a text placeholder.
                string modDirectory = System.IO.Path.GetDirectoryName(typeof(WolfPetStatusUi).Assembly.Location);
                string portraitPath = System.IO.Path.Combine(modDirectory, "UIAtlases/Profile/wolfpet_dashboard_portrait.png");
                if (System.IO.File.Exists(portraitPath))
                {
                    // The 2×2 size is temporary, because LoadImage resizes the texture to the
                    // decoded image.
                    portrait = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(portrait, System.IO.File.ReadAllBytes(portraitPath));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WolfPet UI-B] PORTRAIT_NOT_LOADED: " + ex.Message);
            }
        }
    }

    private void Label(Rect r, string text, GUIStyle style) { GUI.Label(r, text, style); }

    /// <summary>
    /// Draws a grey track and a fill proportional to fraction clamped to 0..1. For example, 0.35 on
    /// a 200-wide bar fills 70 pixels, while negative or over-1 values show an empty or full bar.
    /// </summary>
    private void DrawBar(Rect r, float fraction, Color color)
    {
        Paint(r, new Color(0.21f, 0.29f, 0.30f, 1f));
        float width = Mathf.Clamp01(fraction) * r.width;
        if (width > 0f) Paint(new Rect(r.x, r.y, width, r.height), color);
    }

    /// <summary>
    /// Paints the fill and outline first, then draws the transparent button on top, which returns
    /// true on the frame it is clicked.
    /// </summary>
    private bool Action(Rect rect, string label, Color fill)
    {
        Paint(rect, fill);
        Outline(rect, new Color(0.27f, 0.43f, 0.46f, 1f));
        return GUI.Button(rect, label, dashboardButton);
    }

    /// <summary>
    /// Caption and value share one row: the caption is left-aligned and the value is drawn
    /// right-aligned over the same width. A 12-pixel bar sits 29 pixels above the card's bottom.
    /// </summary>
    private void StatCard(Rect r, string caption, string value, float ratio, Color fill)
    {
        Paint(r, Card); Outline(r, new Color(0.25f, 0.36f, 0.40f, 1f));
        Label(new Rect(r.x + 15f, r.y + 12f, r.width - 32f, 25f), caption, dashboardLabel);
        GUIStyle value_style = new GUIStyle(dashboardValue); value_style.alignment = TextAnchor.UpperRight;
        Label(new Rect(r.x + 15f, r.y + 9f, r.width - 32f, 30f), value, value_style);
        DrawBar(new Rect(r.x + 16f, r.y + r.height - 29f, r.width - 32f, 12f), ratio, fill);
    }

    /// <summary>
    /// Same header layout as StatCard, but without a bar, for values that have no ratio.
    /// </summary>
    private void TraitCard(Rect r, string caption, string value)
    {
        Paint(r, Card); Outline(r, new Color(0.25f, 0.36f, 0.40f, 1f));
        Label(new Rect(r.x + 15f, r.y + 12f, r.width - 32f, 25f), caption, dashboardLabel);
        GUIStyle value_style = new GUIStyle(dashboardValue); value_style.alignment = TextAnchor.UpperRight;
        Label(new Rect(r.x + 15f, r.y + 9f, r.width - 32f, 30f), value, value_style);
    }

    /// <summary>
    /// Two stacked rows separated by a rule 48 pixels down: rarity grade, then life stage. Age in
    /// days, such as " (2.5d)", is appended only for wolves born as pups.
    /// </summary>
    private void GeneticStageCard(Rect r, EntityWolfPetK23G1C wolf)
    {
        Paint(r, Card); Outline(r, new Color(0.25f, 0.36f, 0.40f, 1f));
        Label(new Rect(r.x + 14f, r.y + 11f, r.width - 28f, 22f), "GENETIC GRADE", dashboardLabel);
        GUIStyle value = new GUIStyle(dashboardValue); value.alignment = TextAnchor.UpperRight; value.fontSize = 18;
        Label(new Rect(r.x + 14f, r.y + 8f, r.width - 28f, 24f), WolfPetGenetics.RarityShort(wolf.WolfPetRarity), value);
        Paint(new Rect(r.x + 14f, r.y + 48f, r.width - 28f, 1f), Edge);
        Label(new Rect(r.x + 14f, r.y + 59f, r.width - 28f, 25f), "LIFE STAGE", dashboardLabel);
        string stage = WolfPetFamily.Stage(wolf);
        if (wolf.WolfPetBornPup) stage += " (" + WolfPetFamily.DaysOld(wolf).ToString("0.0") + "d)";
        // Reuses the same style object at a smaller size for the second value.
        value.fontSize = 16;
        Label(new Rect(r.x + 14f, r.y + 57f, r.width - 28f, 26f), stage, value);
    }

    /// <summary>
    /// Highlights the selected tab. Switching to a different tab disarms any pending home removal,
    /// so a stale CONFIRM REMOVE is not shown later.
    /// </summary>
    private void Tab(Rect rect, int tab, string label)
    {
        bool active = dashboardTab == tab;
        Paint(rect, active ? new Color(0.14f, 0.37f, 0.42f, 1f) : Card);
        Outline(rect, active ? Cyan : Edge);
        if (GUI.Button(rect, label, dashboardTabButton))
        {
            if (dashboardTab != tab) removeHomePending = false;
            dashboardTab = tab;
        }
    }

    /// <summary>
    /// Picks the label by priority: downed, then stray, then the command number. Command 1 reads GO
    /// HOME when home life is enabled, and 0 or any unknown value reads FOLLOW.
    /// </summary>
    private static string CommandMode(EntityWolfPetK23G1C pet)
    {
        if (pet.WolfPetDowned) return "DOWNED";
        if (pet.WolfPetStray) return "STRAY";
        if (pet.WolfPetCommand == (byte)WolfPetK23G1C.Mode.Stay) return pet.WolfPetHomeLifeEnabled ? "GO HOME" : "STAY";
        if (pet.WolfPetCommand == (byte)WolfPetK23G1C.Mode.Free) return "ROAM";
        return "FOLLOW";
    }

    /// <summary>
    /// The portrait takes 59% of the panel height. The name and trait lines flow down from below it
    /// using the running y.
    /// </summary>
    private void LeftProfile(Rect rect, EntityWolfPetK23G1C wolf)
    {
        Paint(rect, CardDark); Outline(rect, Edge);
        Rect portraitRect = new Rect(rect.x + 16f, rect.y + 16f, rect.width - 32f, rect.height * 0.59f);
        Paint(portraitRect, new Color(0.045f, 0.100f, 0.120f, 1f));
        if (portrait != null)
        {
            GUI.DrawTexture(portraitRect, portrait, ScaleMode.ScaleAndCrop);
        }
        else
        {
            GUIStyle placeholder = new GUIStyle(dashboardTitle); placeholder.alignment = TextAnchor.MiddleCenter;
            Label(portraitRect, "WOLF  /  COMPANION", placeholder);
        }
        Outline(portraitRect, Edge);
        // Caption strip along the portrait's bottom edge, drawn whether or not the image loaded.
        Label(new Rect(portraitRect.x + 7f, portraitRect.y + portraitRect.height - 22f, portraitRect.width - 14f, 18f), "WOLF  /  COMPANION", dashboardTiny);
        float y = portraitRect.y + portraitRect.height + 19f;
        // Falls back to a default display name when no custom name is set.
        string name = string.IsNullOrEmpty(wolf.WolfPetCustomName) ? "Wolf Companion" : wolf.WolfPetCustomName;
        Label(new Rect(rect.x + 18f, y, rect.width - 36f, 37f), name, dashboardIdentity); y += 44f;
        Label(new Rect(rect.x + 19f, y, rect.width - 38f, 24f), "RARITY  " + WolfPetGenetics.RarityShort(wolf.WolfPetRarity) + "    " + WolfPetGenetics.StarGrade(wolf.WolfPetRarity), dashboardLabel); y += 29f;
        Label(new Rect(rect.x + 19f, y, rect.width - 38f, 22f), "COAT  " + WolfPetFurTint.FurName(wolf.WolfPetFur).ToUpperInvariant(), dashboardLabel); y += 28f;
        Label(new Rect(rect.x + 19f, y, rect.width - 38f, 22f), "SEX  " + WolfPetSexSize.SexName(wolf.WolfPetSex) + "  /  " + WolfPetSexSize.Percent(wolf), dashboardLabel); y += 28f;
        Paint(new Rect(rect.x + 18f, y, rect.width - 36f, 1f), Edge);
        Label(new Rect(rect.x + 19f, y + 9f, rect.width - 38f, 24f), "CURRENT ORDER   " + CommandMode(wolf), dashboardLabel);
    }

    /// <summary>
    /// Three rows of two cards, then four quick-action buttons. Maximum health uses the stored
    /// fixed value when it is positive and ResolveFixedMaxForSave otherwise, and a downed wolf
    /// shows 0 health.
    /// </summary>
    private void Overview(float x, float y, float width, EntityWolfPetK23G1C wolf, EntityPlayerLocal owner)
    {
        int maximum = wolf.WolfPetFixedMaxHealth > 0 ? wolf.WolfPetFixedMaxHealth : WolfPetK23G1C.ResolveFixedMaxForSave(wolf);
        int health = wolf.WolfPetDowned ? 0 : wolf.Health;
        float gap = 14f; float card_width = (width - gap) / 2f; float card_height = 98f; float row_gap = 12f;
        // Guards against division when maximum is 0 or less. For example, 45 of 150 fills 0.3 of
        // the bar.
        StatCard(new Rect(x, y, card_width, card_height), "HEALTH", health + " / " + maximum, maximum > 0 ? health / (float)maximum : 0f, new Color(0.82f, 0.32f, 0.36f, 1f));
        // Hunger, thirst, bond and infection are read as 0..100 percentages, so dividing by 100
        // gives the bar ratio, and DrawBar clamps anything outside that range.
        StatCard(new Rect(x + card_width + gap, y, card_width, card_height), "HUNGER", Mathf.RoundToInt(wolf.WolfPetHunger) + "%", wolf.WolfPetHunger / 100f, new Color(0.82f, 0.61f, 0.28f, 1f));
        y += card_height + row_gap;
        StatCard(new Rect(x, y, card_width, card_height), "THIRST", Mathf.RoundToInt(wolf.WolfPetThirst) + "%", wolf.WolfPetThirst / 100f, new Color(0.33f, 0.64f, 0.86f, 1f));
        StatCard(new Rect(x + card_width + gap, y, card_width, card_height), "BOND", Mathf.RoundToInt(wolf.WolfPetBond) + "%", wolf.WolfPetBond / 100f, Mint);
        y += card_height + row_gap;
        StatCard(new Rect(x, y, card_width, card_height), "INFECTION", wolf.WolfPetInfection.ToString("0.0") + "%", wolf.WolfPetInfection / 100f, new Color(0.70f, 0.77f, 0.29f, 1f));
        GeneticStageCard(new Rect(x + card_width + gap, y, card_width, card_height), wolf);
        y += card_height + 20f;
        Label(new Rect(x, y, width, 27f), "QUICK ACTIONS", dashboardLabel); y += 31f;
        // Four buttons with three 10-pixel gaps, so each is (width - 30) / 4 wide.
        float button_width = (width - 30f) / 4f;
        // The buttons only pass on the request with an action key. Item use and its outcome are
        // decided by UseCare and WolfPetTreat.Give.
        if (Action(new Rect(x, y, button_width, 43f), "FEED", new Color(0.37f, 0.29f, 0.17f, 1f))) WolfPetK23G1C.UseCare(wolf, owner, "wolfpet_feed");
        if (Action(new Rect(x + button_width + 10f, y, button_width, 43f), "WATER", Card)) WolfPetK23G1C.UseCare(wolf, owner, "wolfpet_water");
        if (Action(new Rect(x + (button_width + 10f) * 2f, y, button_width, 43f), "HEAL", Card)) WolfPetK23G1C.UseCare(wolf, owner, "wolfpet_heal");
        if (Action(new Rect(x + (button_width + 10f) * 3f, y, button_width, 43f), "WOLF TREAT", new Color(0.24f, 0.39f, 0.33f, 1f))) WolfPetTreat.Give(wolf, owner);
    }

    /// <summary>
    /// Full care tab: the same four supply actions as the overview with larger buttons, whose three
    /// 12-pixel gaps give (width - 36) / 4. Below them are three infection treatments keyed honey,
    /// herbal and antibiotic.
    /// </summary>
    private void Care(float x, float y, float width, EntityWolfPetK23G1C wolf, EntityPlayerLocal owner)
    {
        Paint(new Rect(x, y, width, 107f), Card);
        Label(new Rect(x + 18f, y + 12f, width - 35f, 26f), "NUTRITION & RECOVERY", dashboardValue);
        Label(new Rect(x + 18f, y + 46f, width - 35f, 28f), "Use supplies from your inventory. Wolf Treat increases Bond.", dashboardLabel);
        y += 128f; float button_width = (width - 36f) / 4f;
        if (Action(new Rect(x, y, button_width, 52f), "FEED", Card)) WolfPetK23G1C.UseCare(wolf, owner, "wolfpet_feed");
        if (Action(new Rect(x + button_width + 12f, y, button_width, 52f), "WATER", Card)) WolfPetK23G1C.UseCare(wolf, owner, "wolfpet_water");
        if (Action(new Rect(x + (button_width + 12f) * 2f, y, button_width, 52f), "HEAL", Card)) WolfPetK23G1C.UseCare(wolf, owner, "wolfpet_heal");
        if (Action(new Rect(x + (button_width + 12f) * 3f, y, button_width, 52f), "WOLF TREAT", new Color(0.24f, 0.39f, 0.33f, 1f))) WolfPetTreat.Give(wolf, owner);
        y += 80f; Paint(new Rect(x, y, width, 106f), Card);
        Label(new Rect(x + 18f, y + 13f, width - 30f, 28f), "INFECTION CONTROL", dashboardValue);
        Label(new Rect(x + 18f, y + 55f, width - 35f, 26f), "Infection: " + wolf.WolfPetInfection.ToString("0.0") + "%", dashboardLabel);
        // Three buttons with two 12-pixel gaps, hence (width - 24) / 3.
        y += 123f; button_width = (width - 24f) / 3f;
        if (Action(new Rect(x, y, button_width, 50f), "HONEY", Card)) WolfPetZombieInfection.Treat(wolf, owner, "honey");
        if (Action(new Rect(x + button_width + 12f, y, button_width, 50f), "HERBAL ANTIBIOTICS", Card)) WolfPetZombieInfection.Treat(wolf, owner, "herbal");
        if (Action(new Rect(x + (button_width + 12f) * 2f, y, button_width, 50f), "ANTIBIOTICS", Card)) WolfPetZombieInfection.Treat(wolf, owner, "antibiotic");
        Label(new Rect(x, y + 75f, width, 40f), "CARE TIP   A healthy wolf must be fed and watered regularly.", dashboardLabel);
    }

    /// <summary>
    /// Gene multipliers show as values like "x1.12". Each bar shows how far the value sits above
    /// 1.0: movement and attack speed fill at 1.20, and bite power fills at 1.28.
    /// </summary>
    private void Genetics(float x, float y, float width, EntityWolfPetK23G1C wolf)
    {
        Paint(new Rect(x, y, width, 137f), Card);
        Label(new Rect(x + 20f, y + 9f, width - 40f, 29f), "GENETIC PROFILE", dashboardValue);
        Label(new Rect(x + 20f, y + 43f, width - 40f, 26f), "GRADE   " + WolfPetGenetics.RarityShort(wolf.WolfPetRarity) + "     " + WolfPetGenetics.StarGrade(wolf.WolfPetRarity), dashboardValue);
        Label(new Rect(x + 20f, y + 84f, width - 40f, 25f), "MOTHER   " + WolfPetFamily.ParentDisplay(wolf, true) + "     FATHER   " + WolfPetFamily.ParentDisplay(wolf, false), dashboardLabel);
        y += 147f;
        float card_width = (width - 14f) / 2f;
        // For example, a speed gene of 1.10 gives (1.10 - 1) / 0.20 = 0.5, a half bar. Values at
        // or below 1.0 give an empty bar.
        StatCard(new Rect(x, y, card_width, 88f), "MOVEMENT", "x" + wolf.WolfPetGeneSpeed.ToString("0.00"), Mathf.Clamp01((wolf.WolfPetGeneSpeed - 1f) / 0.20f), Cyan);
        StatCard(new Rect(x + card_width + 14f, y, card_width, 88f), "BITE POWER", "x" + wolf.WolfPetGeneDamage.ToString("0.00"), Mathf.Clamp01((wolf.WolfPetGeneDamage - 1f) / 0.28f), Mint);
        y += 98f;
        StatCard(new Rect(x, y, card_width, 88f), "ATTACK SPEED", "x" + wolf.WolfPetGeneAttackSpeed.ToString("0.00"), Mathf.Clamp01((wolf.WolfPetGeneAttackSpeed - 1f) / 0.20f), new Color(0.82f, 0.61f, 0.28f, 1f));
        TraitCard(new Rect(x + card_width + 14f, y, card_width, 88f), "FUR VARIANT", WolfPetFurTint.FurName(wolf.WolfPetFur).ToUpperInvariant());
        y += 100f;
        Paint(new Rect(x, y, width, 85f), CardDark); Outline(new Rect(x, y, width, 85f), Edge);
        Label(new Rect(x + 19f, y + 10f, width - 36f, 28f), "SEX / BODY SIZE   " + WolfPetSexSize.SexName(wolf.WolfPetSex) + "  " + WolfPetSexSize.Percent(wolf), dashboardValue);
        // Only wolves born as pups show their stage health limit against GetMaxHealth. Other
        // wolves show a fixed lineage note instead.
        Label(new Rect(x + 19f, y + 42f, width - 36f, 26f), wolf.WolfPetBornPup ? "AGE HP LIMIT   " + WolfPetFamily.StageMaxHealth(wolf) + " / " + wolf.GetMaxHealth() + "     STAGE   " + WolfPetFamily.Stage(wolf) : "LINEAGE   Original wolf / parents not recorded", dashboardLabel);
    }

    /// <summary>
    /// Home tab: assignment status, home, breeding and movement buttons, and a resting summary.
    /// "Expecting puppies" is shown only for sex value 2 with a non-negative gestation timer.
    /// </summary>
    private void Home(float x, float y, float width, EntityWolfPetK23G1C wolf, EntityPlayerLocal owner)
    {
        Paint(new Rect(x, y, width, 123f), Card);
        Label(new Rect(x + 19f, y + 13f, width - 36f, 30f), "WOLF HOME  /  KENNEL OR BED", dashboardValue);
        Label(new Rect(x + 19f, y + 53f, width - 36f, 25f), "ASSIGNMENT   " + (wolf.WolfPetKennelSet ? "ASSIGNED" : "NOT ASSIGNED"), dashboardLabel);
        Label(new Rect(x + 19f, y + 83f, width - 36f, 24f), (wolf.WolfPetSex == 2 && wolf.WolfPetGestationSeconds >= 0f) ? "STATUS   EXPECTING PUPPIES" : "CURRENT ORDER   " + CommandMode(wolf), dashboardLabel);
        y += 145f; float button_width = (width - 42f) / 4f;
        // Disarms a removal that has expired, or one for a wolf whose home was cleared elsewhere,
        // before the button label is chosen.
        if (removeHomePending && (Time.time > removeHomeUntil || !wolf.WolfPetKennelSet)) removeHomePending = false;
        // Every other home action disarms a pending removal.
        if (Action(new Rect(x, y, button_width, 57f), "ASSIGN HOME", Card)) { removeHomePending = false; WolfPetHome.Assign(wolf, owner); }
        if (Action(new Rect(x + button_width + 14f, y, button_width, 57f), "GO HOME", new Color(0.15f, 0.36f, 0.39f, 1f))) { removeHomePending = false; WolfPetHome.GoTo(wolf, owner); }
        string removeLabel = removeHomePending ? "CONFIRM REMOVE" : "REMOVE HOME";
        Color removeFill = removeHomePending ? new Color(0.52f, 0.22f, 0.22f, 1f) : Card;
        // The first press arms removal and a second press within 8 seconds removes the home. For
        // example, if armed at Time.time 100, a press at 107 removes, but by 108.1 the check above
        // has already reset the flag, so that press arms again.
        if (Action(new Rect(x + (button_width + 14f) * 2f, y, button_width, 57f), removeLabel, removeFill))
        {
            // With no home assigned, the press only shows a message and does not arm removal.
            if (!wolf.WolfPetKennelSet)
            {
                WolfPetCareToast.Show("This wolf has no assigned home.", false);
            }
            else if (!removeHomePending)
            {
                removeHomePending = true;
                removeHomeUntil = Time.time + 8f;
                WolfPetCareToast.Show("Select CONFIRM REMOVE within 8s to clear this wolf's home.", false);
            }
            else
            {
                removeHomePending = false;
                WolfPetHome.RemoveHome(wolf, owner);
            }
        }
        if (Action(new Rect(x + (button_width + 14f) * 3f, y, button_width, 57f), wolf.WolfPetBreedingEnabled ? "BREEDING: ON" : "BREEDING: OFF", wolf.WolfPetBreedingEnabled ? new Color(0.20f, 0.45f, 0.38f, 1f) : Card)) WolfPetFamily.ToggleBreeding(wolf, owner);
        y += 78f; Label(new Rect(x, y, width, 26f), "MOVEMENT COMMANDS", dashboardLabel); y += 37f; button_width = (width - 28f) / 3f;
        if (Action(new Rect(x, y, button_width, 54f), "FOLLOW", Card)) WolfPetK23G1C.SetMode(wolf, WolfPetK23G1C.Mode.Follow);
        if (Action(new Rect(x + button_width + 14f, y, button_width, 54f), "STAY", Card)) WolfPetK23G1C.SetMode(wolf, WolfPetK23G1C.Mode.Stay);
        if (Action(new Rect(x + (button_width + 14f) * 2f, y, button_width, 54f), "ROAM", Card)) WolfPetK23G1C.SetMode(wolf, WolfPetK23G1C.Mode.Free);
        y += 86f; Paint(new Rect(x, y, width, 84f), CardDark);
        Label(new Rect(x + 19f, y + 12f, width - 35f, 28f), "RESTING CONDITIONS", dashboardValue);
        // One-line summary. The age suffix and the expecting note follow the same rules as
        // GeneticStageCard and the status line above.
        Label(new Rect(x + 19f, y + 43f, width - 35f, 28f), "HOME: " + WolfPetHomeLife.Status(wolf) + "  |  AGE: " + WolfPetFamily.Stage(wolf) + (wolf.WolfPetBornPup ? " (" + WolfPetFamily.DaysOld(wolf).ToString("0.0") + "d)" : "") + ((wolf.WolfPetSex == 2 && wolf.WolfPetGestationSeconds >= 0f) ? "  |  EXPECTING PUPPIES" : ""), dashboardLabel);
    }

    /// <summary>
    /// Shown in place of the tab content while a prompt is active. The release prompt takes
    /// priority if both flags are set.
    /// </summary>
    private void RenameAndRelease(float x, float y, float width)
    {
        Paint(new Rect(x, y, width, 182f), Card);
        if (unclaimPending)
        {
            Label(new Rect(x + 15f, y + 11f, width - 30f, 28f), "RELEASE WOLF - CONFIRMATION", dashboardValue);
            Label(new Rect(x + 15f, y + 46f, width - 30f, 25f), "Type RELEASE to confirm. ESC cancels.", dashboardLabel);
            GUI.SetNextControlName("wolfpet_unclaim_phrase");
            // The field limits input to 16 characters, which is room enough for the confirmation
            // word.
            unclaimPhrase = GUI.TextField(new Rect(x + 15f, y + 79f, width - 30f, 35f), unclaimPhrase ?? "", 16);
            // Focus is requested once, after the named field is drawn, so the player can move
            // focus away afterwards.
            if (unclaimFocusPending) { GUI.FocusControl("wolfpet_unclaim_phrase"); unclaimFocusPending = false; }
            // The release button is enabled only if the GUI is already enabled and the trimmed
            // phrase matches exactly. The previous enabled state is restored right after, so later
            // controls are unaffected.
            bool releaseEnabled = GUI.enabled && string.Equals((unclaimPhrase ?? "").Trim(), "RELEASE", StringComparison.Ordinal);
            bool previousEnabled = GUI.enabled; GUI.enabled = releaseEnabled;
            if (Action(new Rect(x + 15f, y + 129f, 214f, 36f), "RELEASE WOLF", new Color(0.54f, 0.22f, 0.22f, 1f))) ConfirmUnclaim();
            GUI.enabled = previousEnabled;
            if (Action(new Rect(x + 245f, y + 129f, 151f, 36f), "CANCEL", Card)) { CancelUnclaim(); return; }
        }
        else
        {
            Label(new Rect(x + 15f, y + 11f, width - 30f, 28f), "RENAME YOUR COMPANION", dashboardValue);
            GUI.SetNextControlName("wolfpet_stats_rename");
            // The rename field limits input to 24 characters. The raw text is kept until SaveName
            // cleans it.
            typed = GUI.TextField(new Rect(x + 15f, y + 54f, width - 30f, 38f), typed ?? "", 24);
            if (focusPending) { GUI.FocusControl("wolfpet_stats_rename"); focusPending = false; }
            if (Action(new Rect(x + 15f, y + 113f, 170f, 39f), "SAVE NAME", new Color(0.16f, 0.36f, 0.38f, 1f))) SaveName();
            // Cancel only leaves edit mode: the wolf's name is unchanged, and the buffer is
            // refilled on the next edit.
            if (Action(new Rect(x + 197f, y + 113f, 143f, 39f), "CANCEL", Card)) { editing = false; }
        }
    }

    /// <summary>
    /// Each pass validates the target, handles keys, then draws.
    /// </summary>
    void OnGUI()
    {
        // Compared as plain references: an unloaded wolf's destroyed object reads as null to
        // Unity's ==, yet it must reach the check below and close the window.
        if ((object)target == null) return;
        // Closes when the world is gone or the entity id no longer maps to this same wolf object,
        // for example after it was unloaded or replaced.
        if (GameManager.Instance == null || GameManager.Instance.World == null || !ReferenceEquals(GameManager.Instance.World.GetEntity(target.entityId), target))
        {
            Close();
            return;
        }

        EntityWolfPetK23G1C wolf = target;
        EntityPlayerLocal owner = WolfPetK23G1C.FindOwner(wolf) as EntityPlayerLocal;
        // Re-checks ownership on every pass, so the window closes as soon as the local player no
        // longer owns the wolf.
        if (owner == null || !WolfPetK23G1C.IsOwner(wolf, owner))
        {
            Debug.LogWarning("[WolfPet UI-B] STATS_OWNER_MISMATCH wolf=" + wolf.entityId);
            Close();
            return;
        }

        // Styles are prepared before any drawing. A lower GUI.depth draws this GUI above other
        // IMGUI content.
        EnsureStyles();
        WolfPetModalInput.KeepCursor();
        GUI.depth = -1000;
        WolfPetModalInput.DrawDimBackground();

        Event current = Event.current;
        // Keys are handled before any control is drawn. Use() marks them as consumed, so the text
        // fields drawn later ignore them.
        if (current != null && current.type == EventType.KeyDown)
        {
            // Escape steps back one level at a time: first the release prompt, then rename, then
            // the whole window.
            if (current.keyCode == KeyCode.Escape)
            {
                WolfPetModalInput.SwallowEscape();
                if (unclaimPending) CancelUnclaim();
                else if (editing) editing = false;
                else Close();
                current.Use();
                return;
            }
            // R opens rename only from the tab view. While a prompt is open, R is ordinary text
            // input.
            if (!editing && !unclaimPending && current.keyCode == KeyCode.R)
            {
                editing = true; focusPending = true; typed = wolf.WolfPetCustomName ?? ""; current.Use();
            }
            else
            {
                // Enter submits whichever prompt is open. ConfirmUnclaim re-checks the phrase, so
                // Enter with the wrong word only logs a warning.
                if (editing && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)) { SaveName(); current.Use(); return; }
                if (unclaimPending && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)) { ConfirmUnclaim(); current.Use(); return; }
            }
        }

        const float designWidth = 1130f; const float designHeight = 665f;
        // Fits the design plus a margin to the screen, capped at 1.25 and floored at 0.45. For
        // example, 1280×720 gives min(1280/1190, 720/735, 1.25) = min(1.08, 0.98, 1.25) = 0.98.
        float scale = Mathf.Min(Screen.width / (designWidth + 60f), Screen.height / (designHeight + 70f), 1.25f);
        scale = Mathf.Max(0.45f, scale);
        // The matrix is restored in finally, so an exception or the early return from CLOSE does
        // not leave later GUI scaled.
        Matrix4x4 previous = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

        try
        {
            // Screen size in unscaled design units, used to centre the fixed-size panel.
            float virtualWidth = Screen.width / scale;
            float virtualHeight = Screen.height / scale;
            float width = designWidth;
            float height = designHeight;
            Rect panel = new Rect((virtualWidth - width) * 0.5f, (virtualHeight - height) * 0.5f, width, height);
            Paint(panel, BG); Outline(panel, Edge);
            Paint(new Rect(panel.x, panel.y, width, 72f), Header);
            Paint(new Rect(panel.x, panel.y + 71f, width, 3f), Cyan);
            Label(new Rect(panel.x + 29f, panel.y + 16f, 200f, 40f), "WOLFPET", dashboardTitle);
            Label(new Rect(panel.x + 235f, panel.y + 25f, 405f, 28f), "COMPANION MANAGEMENT", dashboardLabel);
            if (Action(new Rect(panel.x + width - 124f, panel.y + 15f, 95f, 38f), "X  CLOSE", Card)) { Close(); return; }

            float left_width = 312f; float left_x = panel.x + 23f; float top = panel.y + 94f;
            LeftProfile(new Rect(left_x, top, left_width, 508f), wolf);
            // The main column takes what is left after the 312-wide profile and the margins. Four
            // tabs share it, with three 9-pixel gaps.
            float main_x = left_x + left_width + 18f; float main_width = width - left_width - 63f; float tab_gap = 9f;
            float tab_width = (main_width - tab_gap * 3f) / 4f;
            Tab(new Rect(main_x, top, tab_width, 45f), 0, "OVERVIEW");
            Tab(new Rect(main_x + tab_width + tab_gap, top, tab_width, 45f), 1, "CARE");
            Tab(new Rect(main_x + (tab_width + tab_gap) * 2f, top, tab_width, 45f), 2, "GENETICS");
            Tab(new Rect(main_x + (tab_width + tab_gap) * 3f, top, tab_width, 45f), 3, "HOME");
            float content_y = top + 64f;
            // Prompts replace the tab content, but the tabs above stay drawn and clickable.
            if (editing || unclaimPending) RenameAndRelease(main_x, content_y, main_width);
            else if (dashboardTab == 0) Overview(main_x, content_y, main_width, wolf, owner);
            else if (dashboardTab == 1) Care(main_x, content_y, main_width, wolf, owner);
            else if (dashboardTab == 2) Genetics(main_x, content_y, main_width, wolf);
            else Home(main_x, content_y, main_width, wolf, owner);

            float bottom = panel.y + height - 43f;
            // The rename and unclaim buttons are hidden while either prompt is open, so neither
            // prompt can be started again on top of the other.
            if (!editing && !unclaimPending)
            {
                if (Action(new Rect(main_x, bottom, 160f, 28f), "RENAME (R)", Card)) { typed = wolf.WolfPetCustomName ?? ""; editing = true; focusPending = true; }
                if (Action(new Rect(main_x + 173f, bottom, 170f, 28f), "UNCLAIM...", new Color(0.34f, 0.16f, 0.17f, 1f))) BeginUnclaim();
            }
            Label(new Rect(panel.x + 30f, bottom + 2f, 300f, 25f), "7 DAYS TO DIE  •  WOLF COMPANION", dashboardTiny);
        }
        finally
        {
            GUI.matrix = previous;
        }
    }
}
