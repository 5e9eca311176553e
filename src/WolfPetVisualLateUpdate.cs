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
public sealed class WolfPetVisualLateUpdate : MonoBehaviour
{
    public EntityWolfPetK23G1C Wolf;

    /// <summary>
    /// Reuses an existing component, so repeated calls never add a second one, and binds it to the
    /// given wolf.
    /// </summary>
    public static void Ensure(EntityWolfPetK23G1C pet)
    {
        if (pet == null || pet.gameObject == null) return;
        WolfPetVisualLateUpdate c = pet.gameObject.GetComponent<WolfPetVisualLateUpdate>();
        if (c == null) c = pet.gameObject.AddComponent<WolfPetVisualLateUpdate>();
        c.Wolf = pet;
    }

    public void LateUpdate()
    {
        EntityWolfPetK23G1C w = Wolf;
        if (w == null || w.gameObject == null || w.isEntityRemote) return;
        WolfPetDownedVisual.Update(w);
        if (!w.WolfPetDowned) WolfPetHomeLife.Render(w);
    }

    /// <summary>
    /// Disabling the component gives the Animator back so the wolf is not left frozen in a sampled
    /// pose.
    /// </summary>
    public void OnDisable()
    {
        if (Wolf != null) WolfPetNativeAnimations.RestorePlayback(Wolf);
    }
}
