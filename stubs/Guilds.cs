// Stand-in for the Guilds mod: its interface's Discord link.
using UnityEngine;

namespace Guilds
{
    public static class GuildUI
    {
        public static GameObject DiscordLink;
        public static void BuildDiscordLink() { DiscordLink = new GameObject("GuildsDiscordLink"); }
    }
}
