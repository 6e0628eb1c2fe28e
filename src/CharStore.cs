/*
 * Stores per-character string values in the local player's custom data dictionary under a fixed
 * key prefix, so they are saved with that character. Get, Set and Remove all go through Data(),
 * which returns null while no local player exists; reads then return null and writes are dropped.
 * CharId reads the current profile's player ID on its own path and returns null when there is no
 * game, no profile, a zero ID or an exception.
 */
using System.Collections.Generic;

namespace Meldador
{
    /// <summary>
    /// Character-bound storage : live in <c>Player.m_customData</c>, saved with the character and
    /// shared between the split files. Readable only in game.
    /// </summary>
    internal static class CharStore
    {
        /// <summary>
        /// Keeps these keys apart from other entries in the same custom data dictionary.
        /// </summary>
        private const string Prefix = "Meldador.";

        public static bool Readable => Player.m_localPlayer != null;

        public static string CharId()
        {
            try
            {
                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile == null) return null;
                long id = profile.GetPlayerID();
                // A zero ID is reported as no ID rather than the string "0".
                return id == 0L ? null : id.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static Dictionary<string, string> Data()
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            // Creates the dictionary if the player has none, so writes always have somewhere to
            // go.
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            return player.m_customData;
        }

        public static string Get(string key)
        {
            var data = Data();
            return data != null && data.TryGetValue(Prefix + key, out var value) ? value : null;
        }

        public static void Set(string key, string value)
        {
            // A null or empty value deletes the key, so Set never stores an empty string.
            if (string.IsNullOrEmpty(value)) Remove(key);
            else
            {
                var data = Data();
                if (data != null) data[Prefix + key] = value;
            }
        }

        public static void Remove(string key) => Data()?.Remove(Prefix + key);
    }
}
