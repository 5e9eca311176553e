/*
 * Multiplayer groundwork: owner keys for players simulated on another machine and a party check.
 * A remote player entity carries no platform identifier of its own, so its key comes from the
 * game's record of that connected player, in the same "platform:" form PlayerKey gives the local
 * player on its own machine. Nothing is synchronised between machines; ReportStatus says so.
 */
using UnityEngine;

// MP foundation (owner keys and party checks; no RPC sync).
public static class WolfPetMpFoundation
{
    /// <summary>
    /// Load banner, logged once from InitMod.
    /// </summary>
    public static void ReportStatus()
    {
        Debug.Log("[WolfPet K15] MP_FOUNDATION REMOTE_OWNER_KEY_PERSISTENT_RECORD PARTY_CHECK_ON: owner keys and party checks active; RPC sync NOT IMPLEMENTED/UNVERIFIED.");
    }

    /// <summary>
    /// "platform:" plus the platform id from the game's persistent record of the player's entity,
    /// the key that player has on its own machine. Null when the player, the game, the record or
    /// its id is missing, so the caller's ownership checks refuse.
    /// </summary>
    public static string RemotePlayerKey(EntityPlayer player)
    {
        if (player == null || GameManager.Instance == null || GameManager.Instance.persistentPlayers == null) return null;
        PersistentPlayerData data = GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(player.entityId);
        string id = data == null || data.PrimaryId == null ? null : data.PrimaryId.ToString();
        return string.IsNullOrEmpty(id) ? null : "platform:" + id;
    }

    /// <summary>
    /// True only for two different players that the game reports in one party.
    /// </summary>
    public static bool VerifiedSameParty(EntityPlayer a, EntityPlayer b)
    {
        if (a == null || b == null || a.entityId == b.entityId) return false;
        return a.IsInPartyOfPlayer(b);
    }
}
