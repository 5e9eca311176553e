/*
 * Adds to each wolf a component whose LateUpdate, on the local copy only, runs the downed visual
 * first and then the home-life rest poses while the wolf is not downed, so sampled poses are
 * applied after the frame's animation update.
 */
using UnityEngine;

/// <summary>
/// Late visual controller. Native idle remains active whenever positive ownership and yard
/// eligibility are absent.
/// </summary>
public sealed class WolfPetK10VisualLateUpdate : MonoBehaviour
{
    public EntityWolfPetK23G1C Wolf;

    /// <summary>
    /// Reuses an existing component, so repeated calls never add a second one, and binds it to the
    /// given wolf.
    /// </summary>
    public static void Ensure(EntityWolfPetK23G1C pet)
    {
        if (pet == null || pet.gameObject == null) return;
        WolfPetK10VisualLateUpdate c = pet.gameObject.GetComponent<WolfPetK10VisualLateUpdate>();
        if (c == null) c = pet.gameObject.AddComponent<WolfPetK10VisualLateUpdate>();
        c.Wolf = pet;
    }

    public void LateUpdate()
    {
        EntityWolfPetK23G1C w = Wolf;
        if (w == null || w.gameObject == null || w.isEntityRemote) return;
        WolfPetK25R8DownedVisual.Update(w);
        if (!w.WolfPetDowned) WolfPetK10HomeLife.Render(w);
    }

    /// <summary>
    /// Disabling the component gives the Animator back so the wolf is not left frozen in a sampled
    /// pose.
    /// </summary>
    public void OnDisable()
    {
        if (Wolf != null) WolfPetK10NativeAnimations.RestorePlayback(Wolf);
    }
}
