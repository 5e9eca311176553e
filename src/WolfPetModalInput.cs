/*
 * Shared input lock for wolf dialogs, plus the claim confirmation dialog. WolfPetModalInput tracks
 * a set of holder components. The first Acquire saves the cursor and disables player control, and
 * the last Release restores both. While any holder exists, three Harmony postfixes zero the move,
 * smooth-look and raw-look vectors, and the Escape gate blocks the menu. WolfPetClaimConfirmUi
 * opens by taking the lock, then draws and handles keys in OnGUI, rechecks everything in Confirm,
 * and releases the lock in Close.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

public static class WolfPetModalInput
{
    /// <summary>
    /// Captured by the first holder and the only player whose control Release re-enables.
    /// </summary>
    private static EntityPlayerLocal player;
    private static CursorLockMode beforeLock;
    private static bool beforeVisible;
    /// <summary>
    /// A set, so one owner acquiring twice counts once, and Active follows its count.
    /// </summary>
    private static readonly HashSet<MonoBehaviour> Holders = new HashSet<MonoBehaviour>();

    public static bool Active { get { return Holders.Count > 0; } }

    public static void SwallowEscape()
    {
        WolfPetEscGate.Consumed();
    }

    public static void Acquire(MonoBehaviour owner, EntityPlayerLocal local)
    {
        if (owner == null || local == null) return;
        if (Holders.Contains(owner)) return;

        // Only the first holder saves the cursor state, because later holders would see the cursor
        // this class already unlocked.
        if (Holders.Count == 0)
        {
            beforeLock = Cursor.lockState;
            beforeVisible = Cursor.visible;
            player = local;
            // A failure here is logged but the holder is still added, so the input postfixes still
            // zero movement and look.
            try { local.SetControllable(false); }
            catch (Exception ex)
            {
                Debug.LogError("[WolfPet K2.5K] MODAL_LOCK_FAILED " + ex);
            }
        }

        Holders.Add(owner);
        // The dialog also calls KeepCursor every frame from LateUpdate and OnGUI.
        KeepCursor();
    }

    public static void KeepCursor()
    {
        if (!Active) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public static void Release(MonoBehaviour owner)
    {
        // An unknown owner is ignored, and releasing a holder that is not the last only removes
        // it.
        if (owner == null || !Holders.Remove(owner)) return;
        if (Holders.Count != 0) return;

        try
        {
            if (player != null) player.SetControllable(true);
        }
        catch (Exception ex)
        {
            Debug.LogError("[WolfPet K2.5K] MODAL_UNLOCK_FAILED " + ex);
        }

        // Cleared so the next first Acquire captures a fresh player.
        player = null;
        Cursor.lockState = beforeLock;
        Cursor.visible = beforeVisible;
    }

    public static void DrawDimBackground()
    {
        Color old = GUI.color;
        // Tinting the white texture gives a 50% black overlay; the old color is restored so later
        // GUI draws are untinted.
        GUI.color = new Color(0f, 0f, 0f, 0.50f);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = old;
    }
}

/// <summary>
/// Movement and look input from the player are zeroed while a modal is open.
/// </summary>
[HarmonyPatch(typeof(EntityPlayerLocal), "get_OnValue_InputMoveVector")]
public static class WolfPetMoveLockPatch
{
    [HarmonyPostfix]
    public static void Postfix(ref Vector2 __result)
    {
        if (WolfPetModalInput.Active) __result = Vector2.zero;
    }
}

[HarmonyPatch(typeof(EntityPlayerLocal), "get_OnValue_InputSmoothLook")]
public static class WolfPetSmoothLookLockPatch
{
    [HarmonyPostfix]
    public static void Postfix(ref Vector2 __result)
    {
        if (WolfPetModalInput.Active) __result = Vector2.zero;
    }
}

[HarmonyPatch(typeof(EntityPlayerLocal), "get_OnValue_InputRawLook")]
public static class WolfPetRawLookLockPatch
{
    [HarmonyPostfix]
    public static void Postfix(ref Vector2 __result)
    {
        if (WolfPetModalInput.Active) __result = Vector2.zero;
    }
}

/// <summary>
/// Claiming a wild wolf asks for confirmation; ownership only changes once
/// the player confirms.
/// </summary>
public class WolfPetClaimConfirmUi : MonoBehaviour
{
    /// <summary>
    /// One dialog object, created on first Open and kept across scene loads.
    /// </summary>
    private static WolfPetClaimConfirmUi instance;
    private EntityWolfPetK23G1C target;
    private EntityPlayerLocal claimant;
    /// <summary>
    /// The dialog saves its own cursor state as well as the modal's; Close applies it only when
    /// saved, and applies it last.
    /// </summary>
    private bool cursorSaved;
    private CursorLockMode previousLock;
    private bool previousVisible;
    private GUIStyle titleStyle;
    private GUIStyle detailStyle;

    public static void Open(EntityWolfPetK23G1C wolf, EntityPlayerLocal player)
    {
        if (wolf == null || player == null) return;
        // An owned wolf never opens the dialog; a failed CanClaim only shows a hint.
        if (!string.IsNullOrEmpty(wolf.WolfPetOwnerKey)) return;
        if (!WolfPetWildTaming.CanClaim(wolf, WolfPetK23G1C.PlayerKey(player)))
        {
            WolfPetCareToast.Show("Offer more Wolf Chew Bones to earn trust first.", false);
            return;
        }

        if (instance == null)
        {
            GameObject go = new GameObject("WolfPetClaimConfirmUi");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<WolfPetClaimConfirmUi>();
        }

        // Reopening for the same wolf does nothing; another wolf closes the current dialog first,
        // so the lock count drops to zero and Acquire saves the cursor again.
        if (instance.target == wolf) return;
        if (instance.target != null) instance.Close();

        instance.previousLock = Cursor.lockState;
        instance.previousVisible = Cursor.visible;
        instance.cursorSaved = true;
        instance.target = wolf;
        instance.claimant = player;
        WolfPetModalInput.Acquire(instance, player);
    }

    private void LateUpdate()
    {
        if (target == null) return;
        WolfPetModalInput.KeepCursor();
    }

    /// <summary>
    /// Destroying the object still releases the modal lock.
    /// </summary>
    private void OnDestroy() { Close(); }

    private void Close()
    {
        target = null;
        claimant = null;
        WolfPetModalInput.Release(this);
        if (!cursorSaved) return;
        cursorSaved = false;
        Cursor.lockState = previousLock;
        Cursor.visible = previousVisible;
    }

    private void Confirm()
    {
        EntityWolfPetK23G1C wolf = target;
        EntityPlayerLocal actor = claimant;
        if (wolf == null || actor == null)
        {
            Close();
            return;
        }
        // Ownership and trust are checked again, since either can change while the dialog is open.
        if (!string.IsNullOrEmpty(wolf.WolfPetOwnerKey) ||
            !WolfPetWildTaming.CanClaim(wolf, WolfPetK23G1C.PlayerKey(actor)))
        {
            Debug.LogWarning("[WolfPet K2.5J] CLAIM_CONFIRM_STALE wolf=" +
                             wolf.entityId);
            Close();
            return;
        }
        // 25 is a squared distance, so the claimant must be within 5 units.
        if ((wolf.position - actor.position).sqrMagnitude > 25f)
        {
            WolfPetCareToast.Show("Move closer to the wolf before claiming.", false);
            Close();
            return;
        }

        // TryClaim's result picks both the message and the toast color.
        bool ok = WolfPetK23G1C.TryClaim(wolf, actor);
        WolfPetCareToast.Show(ok
            ? "Wolf claimed! Reopen E for companion commands."
            : "Could not claim this wolf.", ok);
        Close();
    }

    private void OnGUI()
    {
        if (target == null) return;
        // Closes when the world is gone, when the wolf's id no longer maps to this same entity, or
        // when the wolf gained an owner.
        if (GameManager.Instance == null || GameManager.Instance.World == null ||
            GameManager.Instance.World.GetEntity(target.entityId) != target ||
            !string.IsNullOrEmpty(target.WolfPetOwnerKey))
        {
            Close();
            return;
        }

        WolfPetModalInput.KeepCursor();
        // A depth of -1000 draws the dialog in front of OnGUI layers with a higher depth.
        GUI.depth = -1000;
        WolfPetModalInput.DrawDimBackground();
        Event e = Event.current;
        if (e != null && e.type == EventType.KeyDown)
        {
            if (e.keyCode == KeyCode.Escape)
            {
                // Marking Escape as used up keeps the menu shut this frame and the next, and e.Use
                // stops later GUI handlers from seeing the key.
                WolfPetModalInput.SwallowEscape();
                Close();
                e.Use();
                return;
            }
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                Confirm();
                e.Use();
                return;
            }
        }

        // Styles are built lazily inside OnGUI, since GUI.skin can only be read during OnGUI.
        if (titleStyle == null)
        {
            titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.fontSize = 22;
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            titleStyle.normal.textColor = Color.white;
            detailStyle = new GUIStyle(GUI.skin.label);
            detailStyle.fontSize = 15;
            detailStyle.alignment = TextAnchor.MiddleCenter;
            detailStyle.normal.textColor = Color.white;
        }

        const float width = 430f;
        const float height = 168f;
        // Centered panel; on a 1920×1080 screen it sits at x 745, y 456.
        Rect panel = new Rect((Screen.width - width) * 0.5f,
            (Screen.height - height) * 0.5f, width, height);
        GUI.Box(panel, GUIContent.none);
        GUI.Label(new Rect(panel.x + 15f, panel.y + 10f, width - 30f, 35f),
            "Claim this wolf?", titleStyle);
        GUI.Label(new Rect(panel.x + 15f, panel.y + 47f, width - 30f, 26f),
            "No ownership change until you confirm.", detailStyle);
        if (GUI.Button(new Rect(panel.x + 22f, panel.y + 96f, 185f, 42f), "Claim (Enter)"))
            Confirm();
        if (GUI.Button(new Rect(panel.x + 222f, panel.y + 96f, 185f, 42f), "Cancel"))
            Close();
    }
}
