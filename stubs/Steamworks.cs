// Stand-in for Steamworks.NET: a Steam ID and the signed-in user's ID.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() { return m_SteamID.ToString(); }
    }

    public static class SteamUser
    {
        // Set by the host when it signs in to Steam; null when Steam is not running.
        public static CSteamID? SignedIn;
        public static CSteamID GetSteamID() { return SignedIn ?? throw new InvalidOperationException("Steam is not initialized."); }
    }
}
