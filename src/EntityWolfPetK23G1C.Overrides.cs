public partial class EntityWolfPetK23G1C
{
    /// <summary>
    /// A positive fixed cap replaces the native maximum; zero, or any negative value, falls back to
    /// the base calculation, which WolfPetGetNativeMaxHealth also exposes.
    /// </summary>
    public override int GetMaxHealth()
    {
        return WolfPetFixedMaxHealth > 0 ? WolfPetFixedMaxHealth : base.GetMaxHealth();
    }

    // Base max health, ignoring the fixed cap.
    public int WolfPetGetNativeMaxHealth() { return base.GetMaxHealth(); }

    public override string EntityName
    {
        get
        {
            // The stored name is cleaned on every read, so a null or empty cleaned result shows
            // "Friendly Wolf"; LocalizedEntityName repeats this logic so both names always agree.
            string name = WolfPetK23G1C.CleanWolfName(WolfPetCustomName);
            return !string.IsNullOrEmpty(name) ? name : "Friendly Wolf";
        }
    }

    public override string LocalizedEntityName
    {
        get
        {
            string name = WolfPetK23G1C.CleanWolfName(WolfPetCustomName);
            return !string.IsNullOrEmpty(name) ? name : "Friendly Wolf";
        }
    }

    public override string GetActivationText()
    {
        string name = WolfPetK23G1C.CleanWolfName(WolfPetCustomName);
        // Only unowned wolves get a status suffix. A named, non-stray wolf with 2 treats shows
        // "Rex (Wild, Trust 2/4)", and a named one still shows "Trust 4/4" at the limit. An
        // unnamed wolf at 4 treats, or an unnamed stray, falls through to "Friendly Wolf".
        if (string.IsNullOrEmpty(WolfPetOwnerKey))
        {
            if (!string.IsNullOrEmpty(name))
                return name + (WolfPetStray ? " (Stray)" : " (Wild, Trust " + WolfPetWildTameTreats + "/4)");
            if (!WolfPetStray && WolfPetWildTameTreats < WolfPetWildTaming.TreatsNeeded)
                return "Wild Wolf (Trust " + WolfPetWildTameTreats + "/4)";
        }
        return !string.IsNullOrEmpty(name) ? name : "Friendly Wolf";
    }

    /// <summary>
    /// True only when nothing ties the wolf to a player: no owner, not stray, no treats fed and no
    /// tamer key. canDespawn depends on this, so a wolf that has had even one treat is kept.
    /// </summary>
    public bool WolfPetIsUntouchedWild()
    {
        return string.IsNullOrEmpty(WolfPetOwnerKey) && !WolfPetStray &&
            WolfPetWildTameTreats == 0 && string.IsNullOrEmpty(WolfPetWildTamerKey);
    }

    // Only wild wolves nobody has started taming may despawn.
    public override bool canDespawn()
    {
        return WolfPetIsUntouchedWild() && base.canDespawn();
    }

    /// <summary>
    /// Always returning true makes every wolf go through the extension block in Write and Read,
    /// including untouched wild ones.
    /// </summary>
    public override bool IsSavedToFile()
    {
        return true;
    }

    public string WolfPetOwnerKey = "";

    public string WolfPetCustomName = "";
    public float WolfPetHunger = 100f;
    public float WolfPetThirst = 100f;
    public float WolfPetGeneSpeed = 1f;
    public float WolfPetGeneDamage = 1f;
    public float WolfPetGeneAttackSpeed = 1f;
    public UnityEngine.Vector3 WolfPetKennelPos = UnityEngine.Vector3.zero;
    /// <summary>
    /// -1 means no pregnancy. Write keeps -1 as it is and clamps any other value to 0..360000.
    /// </summary>
    public float WolfPetGestationSeconds = -1f;
    public float WolfPetSireSpeed = 1f;
    public float WolfPetSireDamage = 1f;
    public float WolfPetSireAttack = 1f;
    public string WolfPetGenomeId = "";
    public string WolfPetMotherGenomeId = "";
    public string WolfPetFatherGenomeId = "";
    public string WolfPetSireGenomeId = "";
    /// <summary>
    /// Both size genes are clamped to 0.90..1.14 on save and again on load.
    /// </summary>
    public float WolfPetSizeGene = 1f;
    public float WolfPetSireSizeGene = 1f;
    public string WolfPetMotherName = "";
    public string WolfPetFatherName = "";
    public string WolfPetSireName = "";
    public string WolfPetWildTamerKey = "";
}
