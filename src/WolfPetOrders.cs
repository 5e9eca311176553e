/*
 * Turns taps and holds of X, J, K and L into orders for the local player's owned wolves within 35
 * m, then steers recall and attack orders on every update. HandleInput records when each key was
 * pressed. A release before 0.42 s runs the pack command (recall, stay, attack or go home).
 * Holding longer opens the selection wheel, and the public single-wolf methods such as RecallOne
 * and AttackOne act on the wolf that is picked. Recall and attack orders live in two static
 * dictionaries keyed by wolf entity id, and issuing one removes the other. TickRecall,
 * TickAttackMovement and UpdateAttackTarget read these entries and retire them when the order
 * ends. Every entity lookup goes through a reflected read of the world's loaded-entity list, so if
 * the world is missing there are simply no wolves or targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class WolfPetOrders
{
    /// <summary>
    /// Until is the Time.time at which the recall lapses. OwnerId ties the recall to the player who
    /// whistled, and TickRecall drops the entry when it is evaluated against any other owner.
    /// </summary>
    private sealed class Recall { public float Until; public int OwnerId; }
    /// <summary>
    /// BestDistance starts at float.MaxValue, so the first tick always counts as progress.
    /// LastProgress and ProgressPosition record when and where progress was last seen. AtBiteRange
    /// makes sure native follow is cleared only once on entering reach.
    /// </summary>
    private sealed class Attack { public int TargetId; public float BestDistance = float.MaxValue; public float LastProgress; public Vector3 ProgressPosition; public bool AtBiteRange; }

    /// <summary>
    /// Compared as a squared distance (35² = 1225) in every owner-to-wolf range check.
    /// </summary>
    private const float Radius = 35f;
    /// <summary>
    /// A recall lasts at most 30 s of game time. After that, IsRecalling reports false and
    /// TickRecall ends the order.
    /// </summary>
    private const float RecallShield = 30f;
    /// <summary>
    /// Checked squared (6400). It is larger than the 40 m limit in IssueAttack, so a wolf keeps
    /// chasing a target that moves away after the order.
    /// </summary>
    private const float AttackMaxChaseDistance = 80f;
    private const float AttackNoProgressTimeout = 45f;
    /// <summary>
    /// Static and keyed by wolf entityId, so each wolf holds at most one entry per dictionary and
    /// the state survives between frames.
    /// </summary>
    private static readonly Dictionary<int, Recall> Recalls = new Dictionary<int, Recall>();
    private static readonly Dictionary<int, Attack> Attacks = new Dictionary<int, Attack>();
    /// <summary>
    /// Holds one key per exception type name, so an error that repeats every frame is logged only
    /// the first time.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>();

    /// <summary>
    /// -1 means no press is being tracked. Unscaled time keeps the hold threshold independent of
    /// the game's time scale.
    /// </summary>
    private static float xPressedAt = -1f;     // X quick/long
    private const  float MenuHoldSeconds = 0.42f;
    private static bool xLongHandled = false;
    /// <summary>
    /// Built on first use by WhistleClip and reused for every whistle after that.
    /// </summary>
    private static AudioClip whistleClip = null;
    private static float kPressedAt = -1f;     // K quick/long
    private static float jPressedAt = -1f;     // J quick/long
    private static float lPressedAt = -1f;     // L quick/long
    private static bool kLongHandled = false;
    private static bool jLongHandled = false;
    private static bool lLongHandled = false;
    /// <summary>
    /// Captured on K key-down, so the pack attack and the wheel use the zombie faced at the press,
    /// not the one faced at release.
    /// </summary>
    private static int heldAttackTarget = -1;  // zombie under crosshair at K press

    /// <summary>
    /// Drops both kinds of order. It does not clear the wolf's attack target or mode.
    /// </summary>
    public static void Cancel(int wolfId)
    {
        Recalls.Remove(wolfId);
        Attacks.Remove(wolfId);
    }

    public static bool HasManualAttack(EntityWolfPetK23G1C pet)
    {
        return pet != null && Attacks.ContainsKey(pet.entityId);
    }

    public static bool IsRecalling(EntityAlive pet)
    {
        if (pet == null) return false;
        // An entry past its Until already counts as not recalling, even before TickRecall gets to
        // remove it.
        Recall r; return Recalls.TryGetValue(pet.entityId, out r) && Time.time < r.Until;
    }

    /// <summary>
    /// Reads the world's "Entities" field and then that object's "list" field by reflection. Any
    /// missing step returns null, and every caller treats null as no entities.
    /// </summary>
    private static IEnumerable LoadedEntities()
    {
        World w = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (w == null) return null;
        FieldInfo entitiesField = AccessTools.Field(w.GetType(), "Entities");
        if (entitiesField == null) return null;
        object entities = entitiesField.GetValue(w);
        FieldInfo listField = entities == null ? null : AccessTools.Field(entities.GetType(), "list");
        return listField == null ? null : listField.GetValue(entities) as IEnumerable;
    }

    private static EntityWolfPetK23G1C NearestOwned(EntityPlayerLocal owner)
    {
        // bestD starts at Radius², so only wolves strictly closer than 35 m can win. Remote, dead,
        // downed and unowned wolves are skipped.
        EntityWolfPetK23G1C best=null; float bestD=Radius*Radius; var l=LoadedEntities(); if(l==null)return null;
        foreach(object e in l){EntityWolfPetK23G1C p=e as EntityWolfPetK23G1C; if(p==null||p.isEntityRemote||p.IsDead()||p.WolfPetDowned||!WolfPetK23G1C.IsOwner(p,owner))continue; float d=(p.position-owner.position).sqrMagnitude; if(d<bestD){bestD=d;best=p;}}
        return best;
    }

    /// <summary>
    /// A zombie qualifies through one of two cones. The camera cone needs camDot ≥ 0.97 (about 14°)
    /// within 45 m of the camera. The player-facing cone needs the flattened facing dot ≥ 0.92
    /// (about 23°). The lowest score wins.
    /// </summary>
    private static EntityZombie LookedAtZombie(EntityPlayerLocal owner, out string diagnostic)
    {
        // Kept only when the world is unavailable; the summary after the loop replaces it.
        diagnostic = "world_unavailable";
        var l=LoadedEntities(); if(l==null)return null;
        Camera cam = Camera.main;
        Vector3 playerOrigin = owner.position + Vector3.up * 1.5f;
        // Facing is flattened to the ground plane. If the player looks nearly straight up or down,
        // it falls back to world forward.
        Vector3 playerForward = owner.transform.forward; playerForward.y = 0f;
        if (playerForward.sqrMagnitude > 0.001f) playerForward.Normalize(); else playerForward = Vector3.forward;
        Vector3 origin = cam == null ? playerOrigin : cam.transform.position;
        Vector3 forward = cam == null ? playerForward : cam.transform.forward.normalized;
        EntityZombie best = null;
        float bestScore = float.MaxValue;
        int zombies = 0; int camPasses = 0; int facingPasses = 0;
        float bestCam = -2f; float bestFacing = -2f; string bestReason = "none";
        foreach(object e in l)
        {
            EntityZombie z=e as EntityZombie; if(z==null||z.IsDead()||z.isEntityRemote)continue; zombies++;
            // Aims 1 m above the zombie's feet so the camera cone compares against its body, not
            // the ground.
            Vector3 target=z.position+Vector3.up*1.0f;
            Vector3 toZFromPlayer=target-playerOrigin;
            float distPlayer=toZFromPlayer.magnitude;
            // Camera may be 3rd-person/orbit: distance is from player, angle is from camera.
            if(distPlayer<0.4f||distPlayer>45f)continue;
            Vector3 toZFromCam=target-origin;
            float distCam=toZFromCam.magnitude;
            // A camera sitting on the aim point gets -1, which can never pass the camera cone.
            float camDot=distCam>0.01f?Vector3.Dot(toZFromCam/distCam,forward):-1f;
            // The facing test uses flattened foot positions, so the height difference is ignored.
            Vector3 toZFlat=z.position-owner.position; toZFlat.y=0f;
            float flatDist=toZFlat.magnitude;
            float facingDot=flatDist>0.01f?Vector3.Dot(toZFlat/flatDist,playerForward):-1f;
            bool camAccepted=cam!=null && distCam<45f && camDot>=0.97f;
            bool facingAccepted=facingDot>=0.92f;
            if(camAccepted)camPasses++;
            if(facingAccepted)facingPasses++;
            if(!camAccepted && !facingAccepted)continue;
            // A camera hit at worst scores (1-0.97)·100 + 45·0.01 = 3.45. A facing-only hit starts
            // at 8, so any camera hit beats any facing-only hit. Example: a centered camera hit 20
            // m away scores 0.2.
            float score = camAccepted ? (1f - camDot) * 100f + distPlayer*0.01f : 8f + (1f - facingDot) * 25f + distPlayer*0.025f;
            if(score<bestScore){bestScore=score;best=z;bestCam=camDot;bestFacing=facingDot;bestReason=camAccepted?"camera":"player_facing";}
        }
        // HandleInput discards this string; it only summarizes the cone counts and the chosen
        // zombie.
        diagnostic="zombies="+zombies+" camera_cone="+camPasses+" facing_cone="+facingPasses+" camera="+(cam==null?"missing":"present")+" player_forward="+playerForward.ToString("F2")+" camera_forward="+forward.ToString("F2");
        if(best!=null)diagnostic+=" selected="+bestReason+" zombie="+best.entityId+" camDot="+bestCam.ToString("F3")+" facingDot="+bestFacing.ToString("F3");
        return best;
    }


    private static AudioClip WhistleClip()
    {
        // One second of mono audio at 22050 Hz. The first tone covers 0–0.44 s, silence follows to
        // 0.54 s, and the second tone runs to 1 s. stepT goes from 0 to 1 inside each tone.
        if (whistleClip != null) return whistleClip;
        // Human-style two-tone whistle with a short breath noise, generated in code.
        int rate = 22050;
        float[] s = new float[rate];
        double phase = 0.0;
        for (int i = 0; i < rate; i++)
        {
            float t = i / (float)rate;
            float env;
            float stepT;
            if (t < 0.44f) { stepT = t / 0.44f; env = 1f; }
            else if (t < 0.54f) { stepT = 0f; env = 0f; }
            else { stepT = (t - 0.54f) / 0.46f; env = 1f; }
            // short attack / release so no click at either end
            float edge = Mathf.Clamp01(stepT / 0.12f) * Mathf.Clamp01((1f - stepT) / 0.22f);
            // Fades in over the first 12% of a tone and out over the last 22%. Example: stepT 0.06
            // gives 0.5, and stepT 0.5 gives 1.
            env *= edge;
            // first tone rises from 1110 Hz, second tone falls from 1320 Hz
            float baseF = (t < 0.5f) ? 1110f : 1320f;
            // The first tone sweeps from 1110 to 1290 Hz and the second from 1320 down to 1215 Hz.
            // The switch at 0.5 s falls inside the silent gap.
            float sweep = (t < 0.5f) ? 180f : -105f;
            // Adds a ±10 Hz wobble at 5.6 Hz on top of the sweep.
            float f = baseF + sweep * stepT + 10f * Mathf.Sin(2f * 3.14159265f * 5.6f * t);
            // Phase is accumulated sample by sample rather than computed as sin(2πft), so the
            // changing frequency never makes the waveform jump.
            phase += 2.0 * Math.PI * f / rate;
            float breath = (Mathf.Sin(i * 11.381f) + 0.5f * Mathf.Sin(i * 7.319f)) * 0.016f;
            float tone = Mathf.Sin((float)phase) + 0.065f * Mathf.Sin((float)(2.0 * phase));
            // The peak is about 0.44 × (1.065 + 0.024) ≈ 0.48, which keeps samples well inside -1
            // to 1.
            s[i] = 0.44f * env * (tone + breath);
        }
        whistleClip = AudioClip.Create("WolfPet_HumanStyleWhistle_R16", rate, 1, rate, false);
        whistleClip.SetData(s, 0);
        return whistleClip;
    }

    private static void PlayWhistle(EntityPlayerLocal owner)
    {
        try
        {
            // Each call makes a new object. It is destroyed after 1.5 s, which outlasts the 1 s
            // clip.
            var go = new GameObject("WolfPet_Whistle_2D");
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f; // 2D, no distance/alert component
            src.volume = 1f;
            src.loop = false;
            src.clip = WhistleClip();
            src.Play();
            UnityEngine.Object.Destroy(go, 1.5f);
        }
        catch (Exception e)
        {
            // Audio failures are caught so the recall order itself still goes through.
            string key = "audio:" + e.GetType().Name;
            if (Warned.Add(key))
                Debug.LogWarning("[WolfPet K2.5R17] WHISTLE_AUDIO_ERROR " + e);
        }
    }

    // Radial-menu entry point: the same owned wolves the mass commands act on.
    public static List<EntityWolfPetK23G1C> OwnedForMenu(EntityPlayerLocal owner)
    {
        // Always returns a list, never null, so callers can use Count directly.
        var list = new List<EntityWolfPetK23G1C>();
        if (owner == null) return list;
        var l = LoadedEntities(); if (l == null) return list;
        foreach (object e in l)
        {
            EntityWolfPetK23G1C p = e as EntityWolfPetK23G1C;
            if (p == null || p.isEntityRemote || p.IsDead() || p.WolfPetDowned) continue;
            if (!WolfPetK23G1C.IsOwner(p, owner)) continue;
            // Uses > rather than >=, so a wolf exactly 35 m away is included here, unlike in
            // NearestOwned.
            if ((p.position - owner.position).sqrMagnitude > Radius * Radius) continue;
            list.Add(p);
        }
        // Sorted nearest first by squared distance.
        list.Sort(delegate(EntityWolfPetK23G1C a, EntityWolfPetK23G1C b)
        {
            float da = (a.position - owner.position).sqrMagnitude;
            return da.CompareTo((b.position - owner.position).sqrMagnitude);
        });
        return list;
    }

    // Shared recall action (sweep command and radial wheel use the same logic).
    public static void RecallWolf(EntityPlayerLocal owner, EntityWolfPetK23G1C pet)
    {
        if (owner == null || pet == null || pet.WolfPetDowned || pet.IsDead()) return;
        if (WolfPetFamily.IsDefending(pet)) return;
        if (!WolfPetK23G1C.IsOwner(pet, owner)) return;
        // The same 35 m limit applies here, so the wheel cannot recall a wolf that has walked out
        // of range since the list was built.
        if ((pet.position - owner.position).sqrMagnitude > Radius*Radius) return;
        bool wasHome=WolfPetHome.IsHeadingHome(pet.entityId);
            // Cancels a go-home trip and any attack order, and clears the native attack target, so
            // a recall overrides both.
            WolfPetHome.CancelGo(pet.entityId);
            Attacks.Remove(pet.entityId);
            pet.SetAttackTarget(null,0);
            WolfPetK23G1C.ClearNavigationCaches(pet);
            // Replacing an existing entry restarts the 30 s window.
            Recalls[pet.entityId]=new Recall{Until=Time.time+RecallShield,OwnerId=owner.entityId};
    }

    public static void StayAll(EntityPlayerLocal owner)
    {
        var pets = OwnedForMenu(owner);
        int n = 0;
        foreach (var pet in pets) { WolfPetK23G1C.SetMode(pet, WolfPetK23G1C.Mode.Stay); n++; }
        // The count covers every in-range wolf, because SetMode has no rejection path here.
        WolfPetCareToast.Show(n > 0 ? ("Pack STAY: " + n + " wolves") : "No active owned wolves within 35m", n > 0);
    }

    public static void StayOne(EntityPlayerLocal owner, int wolfId)
    {
        // Searches only in-range wolves, so a wolf beyond 35 m is reported as unavailable.
        foreach (var pet in OwnedForMenu(owner))
        {
            if (pet.entityId != wolfId) continue;
            WolfPetK23G1C.SetMode(pet, WolfPetK23G1C.Mode.Stay);
            WolfPetCareToast.Show(WolfLabel(pet) + ": STAY!", true);
            return;
        }
        WolfPetCareToast.Show("Wolf unavailable or out of range", false);
    }

    public static void RecallAll(EntityPlayerLocal owner)
    {
        List<EntityWolfPetK23G1C> pets = OwnedForMenu(owner);
        // With no candidates there is no whistle and no recall.
        if (pets.Count == 0) { WolfPetCareToast.Show("No active owned wolves within 35m", false); return; }
        // RecallWolf may still skip a wolf that is defending, so the count in the toast is the
        // number of candidates.
        foreach (EntityWolfPetK23G1C pet in pets) RecallWolf(owner, pet);
        // Whistle is owner-local presentation (generated AudioClip, no asset file).
        PlayWhistle(owner);
        WolfPetCareToast.Show("Whistle! Come back! (" + pets.Count + ")", true);
    }

    public static void RecallOne(EntityPlayerLocal owner, int wolfId)
    {
        foreach (EntityWolfPetK23G1C pet in OwnedForMenu(owner))
        {
            if (pet.entityId != wolfId) continue;
            RecallWolf(owner, pet);
            PlayWhistle(owner);
            WolfPetCareToast.Show("Come back, " + WolfLabel(pet) + "!", true);
            return;
        }
        WolfPetCareToast.Show("Wolf unavailable or out of range", false);
    }

    public static string WolfLabel(EntityWolfPetK23G1C pet)
    {
        // Falls back to "Wolf #" plus the entity id when the cleaned name is empty.
        string custom = WolfPetK23G1C.CleanWolfName(pet.WolfPetCustomName);
        return string.IsNullOrEmpty(custom) ? "Wolf #" + pet.entityId : custom;
    }

    // Orders one wolf onto a specific zombie. Returns false if the wolf cannot attack.
    private static bool IssueAttack(EntityWolfPetK23G1C pet, EntityZombie target)
    {
        if (pet == null || target == null || pet.WolfPetDowned || pet.IsDead()) return false;
        if (WolfPetFamily.IsDefending(pet)) return false;
        // The issue limit is 40 m between wolf and zombie. The chase afterwards may stretch to 80
        // m.
        if (Vector3.Distance(pet.position, target.position) > 40f) return false;
        // Clears recall, kennel travel and home-life activity, so the attack becomes the only
        // active order.
        Recalls.Remove(pet.entityId);
        WolfPetHome.CancelGo(pet.entityId);
        WolfPetHomeLife.Cancel(pet.entityId);
        // The no-progress timer starts now, at the wolf's current position.
        Attacks[pet.entityId] = new Attack { TargetId = target.entityId, LastProgress = Time.time, ProgressPosition = pet.position };
        WolfPetK23G1C.ClearNavigationCaches(pet);
        pet.SetAttackTarget(target, 40);
        return true;
    }

    public static void AttackOne(EntityPlayerLocal owner, int wolfId, int zombieId)
    {
        EntityWolfPetK23G1C pet = null;
        foreach (var p in OwnedForMenu(owner)) { if (p.entityId == wolfId) { pet = p; break; } }
        if (pet == null) { WolfPetCareToast.Show("Wolf unavailable or out of range", false); return; }
        // The zombie is looked up again by id because it may have died or unloaded since the wheel
        // opened.
        EntityZombie target = FindTarget(zombieId);
        if (target == null || target.IsDead()) { WolfPetCareToast.Show("Selected zombie is no longer available", false); return; }
        if (IssueAttack(pet, target)) WolfPetCareToast.Show(WolfLabel(pet) + ": Attack! (return to previous order afterwards)", true);
        else WolfPetCareToast.Show("Wolf cannot attack (distance / puppy defense / Downed)", false);
    }

    private static void AttackPack(EntityPlayerLocal owner, int aimedZombieId)
    {
        // An id of -1 from an empty aim finds nothing and falls into the message below.
        EntityZombie target = FindTarget(aimedZombieId);
        if (target == null || target.IsDead())
        {
            WolfPetCareToast.Show("Face a zombie BEFORE pressing K (max 45m)", false);
            return;
        }
        var pets = OwnedForMenu(owner);
        int n = 0;
        // Only wolves that IssueAttack accepts are counted. The toast shows successes out of
        // candidates.
        foreach (EntityWolfPetK23G1C pet in pets) if (IssueAttack(pet, target)) n++;
        WolfPetCareToast.Show(n > 0
            ? ("Pack ATTACK: " + n + "/" + pets.Count + " wolves")
            : "No wolf able to attack (check distance / puppy defense)", n > 0);
    }

    public static void GoHomeAll(EntityPlayerLocal owner)
    {
        var pets = OwnedForMenu(owner);
        int orders = 0, skipped = 0, far = 0;
        foreach (EntityWolfPetK23G1C pet in pets)
        {
            // A wolf counts as skipped when it is defending or when TryGoTo refuses. The too-far
            // check only refines the message.
            if (WolfPetFamily.IsDefending(pet) || !WolfPetHome.TryGoTo(pet, owner, false))
            {
                skipped++;
                if (WolfPetHome.IsHomeTooFar(pet)) far++;
            }
            else orders++;
        }
        // When any wolf is too far from home, that count is reported instead of the general
        // skipped count.
        WolfPetCareToast.Show(pets.Count == 0
            ? "No owned wolves within 35m"
            : ("Go Home: " + orders + "/" + pets.Count + " wolves" +
               (far > 0 ? " (" + far + " over 50m from home)" : skipped > 0 ? " (" + skipped + " skipped)" : "")), orders > 0);
    }

    public static void GoHomeOne(EntityPlayerLocal owner, int wolfId)
    {
        foreach (EntityWolfPetK23G1C pet in OwnedForMenu(owner))
        {
            if (pet.entityId != wolfId) continue;
            if (WolfPetFamily.IsDefending(pet)) { WolfPetCareToast.Show(WolfLabel(pet) + ": protecting pups", false); return; }
            if (WolfPetHome.TryGoTo(pet, owner, false)) WolfPetCareToast.Show(WolfLabel(pet) + ": Go Home!", true);
            else WolfPetCareToast.Show(WolfLabel(pet) + ": " + WolfPetHome.GoHomeRejection(pet, owner), false);
            return;
        }
        WolfPetCareToast.Show("Wolf unavailable or out of range", false);
    }

    public static void HandleInput(EntityPlayerLocal owner)
    {
        if (owner == null) return;
        // While any UI or free cursor is up, all tracked presses are dropped, so a key held while
        // the UI closes fires nothing. The long-handled flags are reset on the next key-down.
        if (WolfPetSelectionWheel.IsOpen || WolfPetModalInput.Active || Cursor.visible || Cursor.lockState != CursorLockMode.Locked)
        { xPressedAt=-1f; jPressedAt=-1f; kPressedAt=-1f; lPressedAt=-1f; heldAttackTarget=-1; return; }
        try
        {
            // Radial: hold X/J/K/L for the command wheel; quick tap keeps mass command.
            if (Input.GetKeyDown(KeyCode.X)) { xPressedAt=Time.unscaledTime; xLongHandled=false; }
            if (Input.GetKeyDown(KeyCode.J)) { jPressedAt=Time.unscaledTime; jLongHandled=false; }
            if (Input.GetKeyDown(KeyCode.L)) { lPressedAt=Time.unscaledTime; lLongHandled=false; }
            // The target is resolved once, at the moment K goes down.
            if (Input.GetKeyDown(KeyCode.K)) { kPressedAt=Time.unscaledTime; kLongHandled=false; string diag; var aimed=LookedAtZombie(owner,out diag); heldAttackTarget=aimed==null?-1:aimed.entityId; }
            // Once the 0.42 s hold is reached the wheel opens and the press time is reset to -1.
            // This makes the later key-up guard fail, so the pack command does not also fire.
            if (jPressedAt>=0f && Input.GetKey(KeyCode.J) && !jLongHandled && Time.unscaledTime-jPressedAt>=MenuHoldSeconds)
            { jLongHandled=true; jPressedAt=-1f; WolfPetSelectionWheel.OpenStay(owner,OwnedForMenu(owner)); }
            if (xPressedAt>=0f && Input.GetKey(KeyCode.X) && !xLongHandled && Time.unscaledTime-xPressedAt>=MenuHoldSeconds)
            { xLongHandled=true; xPressedAt=-1f; WolfPetSelectionWheel.Open(owner,false,-1,OwnedForMenu(owner)); }
            if (kPressedAt>=0f && Input.GetKey(KeyCode.K) && !kLongHandled && Time.unscaledTime-kPressedAt>=MenuHoldSeconds)
            { kLongHandled=true; kPressedAt=-1f; if(heldAttackTarget<0)WolfPetCareToast.Show("Face a zombie BEFORE holding K",false); else WolfPetSelectionWheel.Open(owner,true,heldAttackTarget,OwnedForMenu(owner)); }
            if (lPressedAt>=0f && Input.GetKey(KeyCode.L) && !lLongHandled && Time.unscaledTime-lPressedAt>=MenuHoldSeconds)
            { lLongHandled=true; lPressedAt=-1f; WolfPetSelectionWheel.OpenHome(owner,OwnedForMenu(owner)); }
            // A release before the hold threshold, for example a 0.2 s tap, runs the pack command.
            if (jPressedAt>=0f && Input.GetKeyUp(KeyCode.J)) { if(!jLongHandled)StayAll(owner); jPressedAt=-1f; }
            if (xPressedAt>=0f && Input.GetKeyUp(KeyCode.X)) { if(!xLongHandled)RecallAll(owner); xPressedAt=-1f; }
            if (lPressedAt>=0f && Input.GetKeyUp(KeyCode.L)) { if(!lLongHandled)GoHomeAll(owner); lPressedAt=-1f; }
            // The captured target is cleared after every K release, whether it was a tap or a
            // hold.
            if (kPressedAt>=0f && Input.GetKeyUp(KeyCode.K)) { if(!kLongHandled)AttackPack(owner,heldAttackTarget); kPressedAt=-1f; heldAttackTarget=-1; }
        }
        catch (Exception e)
        {
            string key = "input:" + e.GetType().Name;
            if (Warned.Add(key)) Debug.LogError("[WolfPet K2.5R17] INPUT_ERROR " + e);
        }
    }

    private static EntityZombie FindTarget(int id)
    {
        var l=LoadedEntities(); if(l==null)return null;
        // Returns dead zombies as well; every caller checks IsDead itself.
        foreach (object e in l) { EntityZombie z=e as EntityZombie; if (z != null && z.entityId==id) return z; }
        return null;
    }

    /// <summary>
    /// Re-applies the ordered target on every call and ends the order under the same conditions as
    /// TickAttackMovement.
    /// </summary>
    public static bool UpdateAttackTarget(EntityWolfPetK23G1C pet, float now)
    {
        Attack state;
        if (!Attacks.TryGetValue(pet.entityId, out state)) return false;
        EntityZombie target=FindTarget(state.TargetId);
        if(target==null||target.IsDead()||pet.IsDead()||pet.WolfPetDowned||WolfPetFamily.IsDefending(pet)||(pet.position-target.position).sqrMagnitude>AttackMaxChaseDistance*AttackMaxChaseDistance){Attacks.Remove(pet.entityId);pet.SetAttackTarget(null,0);return false;}
        pet.SetAttackTarget(target,40);
        return true;
    }

    // Called every Update: while an attack order is active the wolf closes the
    // gap to its target. Returns false when no order is active.
    public static bool TickAttackMovement(EntityAlive wolf, float now)
    {
        Attack st;
        if (!Attacks.TryGetValue(wolf.entityId, out st)) return false;
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
        if (pet == null || pet.WolfPetDowned) return false;
        EntityZombie z = FindTarget(st.TargetId);
        if (z == null || z.IsDead() || wolf.IsDead() || WolfPetFamily.IsDefending(pet) || (wolf.position-z.position).sqrMagnitude>AttackMaxChaseDistance*AttackMaxChaseDistance)
        {
            Attacks.Remove(wolf.entityId);
            // Clears the native target only if it is still this zombie, so a target set elsewhere
            // is kept.
            if (wolf.GetAttackTarget() != null && wolf.GetAttackTarget().entityId == st.TargetId) wolf.SetAttackTarget(null, 0);
            return false;
        }
        if (wolf.GetAttackTarget() != z) wolf.SetAttackTarget(z, 40);
        // Points from the zombie to the wolf, so the destination below lies on the wolf's side.
        Vector3 away = wolf.position - z.position;
        float ady = Mathf.Abs(away.y);
        away.y = 0f;
        float horiz = away.magnitude;
        // Counts as progress when the wolf is 0.3 m closer than its best, has moved more than 1 m
        // since the last mark, or is within 2.2 m. Example: with a best of 10 m, a gap of 9.6 m
        // counts, but 9.8 m does not unless the wolf has moved.
        if (horiz + 0.3f < st.BestDistance || (wolf.position - st.ProgressPosition).sqrMagnitude > 1f || horiz <= 2.2f)
        {
            st.BestDistance = horiz;
            st.LastProgress = now;
            st.ProgressPosition = wolf.position;
        }
        else if (now - st.LastProgress > AttackNoProgressTimeout)
        {
            Attacks.Remove(wolf.entityId);
            if (wolf.GetAttackTarget() == z) wolf.SetAttackTarget(null, 0);
            return false;
        }
        // Within bite reach (horizontal gap and height): stop moving.
        bool atBiteRange = away.sqrMagnitude <= 2.1025f && ady <= 0.9f;
        if (atBiteRange)
        {
            if (!st.AtBiteRange) { st.AtBiteRange = true; WolfPetK23G1C.ClearNativeFollow(wolf); }
            wolf.MovementRunning = false;
            return true;
        }
        st.AtBiteRange = false;
        Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        // Stops 1 m short of the zombie, on the wolf's side.
        Vector3 dest = z.position + dir * 1f;
        // When the wolf is within 6 m horizontally and 1.2 m vertically with a clear line, it
        // moves straight at the target. Otherwise it uses native follow, and falls back to Move
        // when that returns false.
        if (horiz < 6f && ady < 1.2f && WolfPetVehicle.HomeStrollLineClear(pet,dest,0.9f))
        {
            WolfPetK23G1C.ClearNativeFollow(wolf);
            WolfPetK23G1C.Move(wolf, dest, true);
        }
        else if (!WolfPetK23G1C.OrderNativeFollow(wolf, dest, true, now))
            WolfPetK23G1C.Move(wolf, dest, true);
        return true;
    }

    // Called every Update from the wolf pet: while a recall is active the wolf
    // runs back to its owner even beyond its normal defensive leash. Returns
    // false when this wolf is not recalling.
    public static bool TickRecall(EntityAlive wolf, EntityPlayer owner, float now)
    {
        Recall recall;
        if (!Recalls.TryGetValue(wolf.entityId, out recall)) return false;
        // An owner mismatch or an expired window ends the recall. Wolves with a nonzero command
        // are switched back to Follow.
        if (recall.OwnerId != owner.entityId || now >= recall.Until)
        {
            Recalls.Remove(wolf.entityId);
            EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
            if (pet != null && pet.WolfPetCommand != (byte)WolfPetK23G1C.Mode.Follow) WolfPetK23G1C.SetMode(wolf, WolfPetK23G1C.Mode.Follow);
            return false;
        }
        // The target is cleared on every tick so nothing pulls the wolf back into a fight during
        // the recall.
        wolf.SetAttackTarget(null, 0);
        Vector3 away = wolf.position - owner.position;
        Vector3 flat = away; flat.y = 0f;
        // Arrived next to the owner: the recall is done, otherwise keep walking in.
        if (flat.sqrMagnitude < 7.84f && Mathf.Abs(away.y) < 1.0f)
        {
            Recalls.Remove(wolf.entityId);
            WolfPetK23G1C.ClearNativeFollow(wolf);
            wolf.MovementRunning = false;
            EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
            if (pet != null && pet.WolfPetCommand != (byte)WolfPetK23G1C.Mode.Follow) WolfPetK23G1C.SetMode(wolf, WolfPetK23G1C.Mode.Follow);
            return true;
        }
        Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
        // Aims 1.8 m from the owner, on the side the wolf approaches from, so it does not run into
        // the player.
        Vector3 dest = owner.position + dir * 1.8f;
        if (!WolfPetK23G1C.OrderNativeFollow(wolf, dest, true, now))
            WolfPetK23G1C.Move(wolf, dest, true);
        return true;
    }

}
