// Stand-in for the game's preferences: the save (game) name and the world name of the session.
// Not the real game; written from the mod's calls.
using System.Collections.Generic;

public enum EnumGamePrefs { GameName, GameWorld }

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, string> values = new Dictionary<EnumGamePrefs, string> {
        { EnumGamePrefs.GameName, "MyGame" }, { EnumGamePrefs.GameWorld, "StandInWorld" } };

    public static string GetString(EnumGamePrefs _eProperty)
    {
        string v;
        return values.TryGetValue(_eProperty, out v) ? v : "";
    }
    /// <summary>Set by the host when it starts or loads a game.</summary>
    public static void SetString(EnumGamePrefs _eProperty, string _value) { values[_eProperty] = _value ?? ""; }
}
