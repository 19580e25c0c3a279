using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalriFen
{
    /// <summary>
    /// The server's race list, DalriFen.races.yml: one "SteamID64: race" line per player. Unlisted players are Human.
    /// </summary>
    public sealed class RaceAssignments
    {
        /// <summary>
        /// The RacesOfValheim races that the server assigns. Each has a Select method of the same name there.
        /// </summary>
        public static readonly string[] Names = { "Human", "Elf", "Dwarf", "Orc" };
        private static readonly Regex SteamId = new Regex(@"^7656119[0-9]{10}\z");
        private readonly Dictionary<string, string> races = new Dictionary<string, string>(StringComparer.Ordinal);
        private string text = "";

        public int Count { get { return races.Count; } }

        public static string Canonical(string race)
        {
            return race == null ? null : Names.FirstOrDefault(name => string.Equals(name, race.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Steam sockets answer the player's SteamID64 as their host name. Crossplay names and addresses give null.
        /// </summary>
        public static string FromSocketName(string name)
        {
            return name != null && SteamId.IsMatch(name) ? name : null;
        }

        /// <summary>
        /// A message is trusted only when a server is known and sent it. On a server the id is its own.
        /// </summary>
        public static bool TrustedServer(bool isServer, long sender, long serverPeerId)
        {
            return serverPeerId != 0L && sender == serverPeerId;
        }

        public static string Template()
        {
            return "# DalriFen race assignments, read by the server and reloaded when saved.\n" +
                   "# One line per player: <SteamID64>: <race>, for example 76561198000000000: Elf\n" +
                   "# Races: " + string.Join(", ", Names) + ". Unlisted players are Human.\n";
        }

        /// <summary>
        /// The "key: value" lines of a file, blank and # lines skipped, each with "Line n: " to name it in errors. A line
        /// without ':' throws.
        /// </summary>
        internal static IEnumerable<(string Where, string Key, string Value)> Entries(string text, string expected)
        {
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string where = "Line " + (i + 1) + ": ";
                int colon = line.IndexOf(':');
                if (colon < 0) throw new FormatException(where + "expected " + expected + ".");
                yield return (where, line.Substring(0, colon).Trim(), line.Substring(colon + 1));
            }
        }

        public static RaceAssignments Parse(string text)
        {
            RaceAssignments parsed = new RaceAssignments();
            foreach ((string where, string key, string value) in Entries(text, "<SteamID64>: <race>"))
            {
                string id = FromSocketName(key);
                string race = Canonical(value);
                if (id == null) throw new FormatException(where + "invalid SteamID64.");
                if (race == null) throw new FormatException(where + "unknown race. Races: " + string.Join(", ", Names) + ".");
                if (parsed.races.ContainsKey(id)) throw new FormatException(where + "SteamID64 " + id + " is listed twice.");
                parsed.races.Add(id, race);
            }
            parsed.text = text;
            return parsed;
        }

        public string ForPlayer(string steamId)
        {
            string race;
            return steamId != null && races.TryGetValue(steamId, out race) ? race : "Human";
        }

        /// <summary>
        /// The text that this list was parsed from, with the player's line replaced, or appended when the player is not
        /// listed. Every other line is kept. The result is not checked here; Parse validates it.
        /// </summary>
        public string WithPlayer(string steamId, string race)
        {
            string entry = steamId + ": " + (Canonical(race) ?? race);
            string[] lines = text.Split('\n');
            int index = Array.FindIndex(lines, line => !line.TrimStart().StartsWith("#", StringComparison.Ordinal) &&
                                                      line.IndexOf(':') > 0 && line.Substring(0, line.IndexOf(':')).Trim() == steamId);
            if (index >= 0)
            {
                lines[index] = entry;
                return string.Join("\n", lines);
            }
            return text + (text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal) ? "" : "\n") + entry + "\n";
        }
    }
}
