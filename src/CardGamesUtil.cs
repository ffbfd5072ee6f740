/*
 * Returns a display name for a player: "?" for null, username falling back to Networkusername,
 * otherwise "Player", including when reading throws.
 */
using UnityEngine;

namespace CardGamesMod;

internal static class CardGamesUtil
{
    internal static string NameOf(PlayerCharacter? p)
    {
        if (p == null) return "?";
        try { if (p.playerNetworking != null) { string n = p.playerNetworking.username; if (string.IsNullOrEmpty(n)) n = p.playerNetworking.Networkusername; if (!string.IsNullOrEmpty(n)) return n; } } catch { }
        return "Player";
    }
}
