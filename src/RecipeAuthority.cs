/*
 * Keeps a table of crafting requirements per item and writes it into the game's recipe list. On a
 * server, ServerTick reads the file again whenever its write time changes, turns the rules into
 * Payload text and applies them. A client passes the received text to Accept and then calls Tick.
 * Before writing new requirements, Apply always puts back the ones it saved earlier. Reset undoes
 * every change and clears the state that both sides share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace DalriFen
{
    /// <summary>
    /// Server-authoritative crafting recipes from DalriFen.recipes.yml. Lines are
    /// "&lt;item prefab&gt;: &lt;resource&gt;:&lt;amount&gt;, &lt;resource&gt;:&lt;amount&gt;". The server parses the file and
    /// sends Payload; clients apply what they Accept. Both put the original requirements back on Reset.
    /// </summary>
    public sealed class RecipeAuthority
    {
        /// <summary>
        /// Marker at the start of every Payload. Accept rejects text that does not begin with it,
        /// and Parse only ever reads what follows it.
        /// </summary>
        const string Header = "KAGRCP3\n";
        readonly string path;
        readonly Action<string> log;
        /// <summary>
        /// Requirement arrays as they were before Apply replaced them, keyed by recipe object. Only
        /// Apply fills this and only Restore empties it.
        /// </summary>
        readonly Dictionary<Recipe, Piece.Requirement[]> originals = new Dictionary<Recipe, Piece.Requirement[]>();
        /// <summary>
        /// The current item-to-resources table. It is sorted ordinally, so the file path and the
        /// packet path both go through it in the same order.
        /// </summary>
        SortedDictionary<string, KeyValuePair<string, int>[]> rules = new SortedDictionary<string, KeyValuePair<string, int>[]>(StringComparer.Ordinal);
        /// <summary>
        /// Last write time seen for the file. It takes the new value even when parsing fails, so a
        /// bad file is not read again until it changes or force is passed.
        /// </summary>
        DateTime stamp;
        /// <summary>
        /// Together with appliedPayload, records which ObjectDB and which Payload text the last
        /// full Apply used; until one of them changes, Apply does nothing.
        /// </summary>
        ObjectDB appliedTo;
        string appliedPayload;
        public string Payload { get; private set; } = Header;
        public bool Received { get; private set; }
        public RecipeAuthority(string path, Action<string> log)
        {
            this.path = path; this.log = log;
            if (!File.Exists(path)) File.WriteAllText(path,
                "# DalriFen crafting recipes, set by the server on every client. One line per item:\n" +
                "# <item prefab>: <resource>:<amount>, <resource>:<amount>   for example  Club: Wood:10, Stone:2\n");
        }
        /// <summary>
        /// Turns rule text into the table and throws FormatException at the first bad entry. For
        /// "Club: Wood:10, Stone:2" the value splits on commas into "Wood:10" and " Stone:2". Each
        /// part splits on the colon and is trimmed, giving Club → [Wood 10, Stone 2].
        /// </summary>
        static SortedDictionary<string, KeyValuePair<string, int>[]> Parse(string text)
        {
            SortedDictionary<string, KeyValuePair<string, int>[]> parsed = new SortedDictionary<string, KeyValuePair<string, int>[]>(StringComparer.Ordinal);
            const string Expected = "<item>: <resource>:<amount>, ...";
            foreach ((string where, string item, string value) in RaceAssignments.Entries(text, Expected))
            {
                List<KeyValuePair<string, int>> resources = new List<KeyValuePair<string, int>>();
                foreach (string part in value.Split(','))
                {
                    string[] pair = part.Split(':');
                    int amount;
                    // An item with an empty value also fails here, because splitting "" on commas
                    // gives one empty part whose colon split has length 1. A resource name that
                    // contains a colon fails the same way.
                    if (item.Length == 0 || pair.Length != 2 || pair[0].Trim().Length == 0 || !int.TryParse(pair[1].Trim(), out amount)) throw new FormatException(where + "expected " + Expected + ".");
                    if (amount < 1) throw new FormatException(where + "amounts must be at least 1.");
                    resources.Add(new KeyValuePair<string, int>(pair[0].Trim(), amount));
                }
                // A repeated item makes the whole text fail, so no single line can win.
                if (parsed.ContainsKey(item)) throw new FormatException(where + item + " is listed twice.");
                parsed.Add(item, resources.ToArray());
            }
            return parsed;
        }
        /// <summary>
        /// Server side. With force true it loads whatever the stamp says; otherwise it reloads only
        /// when the file's write time differs. A successful parse replaces both rules and Payload;
        /// a failed one replaces neither, so the last valid Payload stays in place.
        /// </summary>
        public void ServerTick(bool force)
        {
            DateTime now = File.GetLastWriteTimeUtc(path);
            if (force || now != stamp)
            {
                stamp = now;
                try
                {
                    rules = Parse(File.ReadAllText(path));
                    // Ordinal ordering makes equal rules produce equal text.
                    StringBuilder b = new StringBuilder(Header);
                    foreach (KeyValuePair<string, KeyValuePair<string, int>[]> rule in rules)
                        b.Append(rule.Key).Append(": ").Append(string.Join(", ", rule.Value.Select(r => r.Key + ":" + r.Value))).Append('\n');
                    Payload = b.ToString();
                    log("Loaded server recipes: " + rules.Count + " items.");
                }
                catch (Exception exception) { log("Invalid recipe file; keeping last valid recipes. " + exception.Message); }
            }
            // Runs on every call even without a reload, so a new ObjectDB instance also gets the
            // current rules.
            Apply();
        }
        public void Accept(string text)
        {
            // Accepts only non-null text of at most 1 << 20 = 1,048,576 characters that starts
            // with Header. Nothing is assigned until Parse succeeds, so rejected or unparsable
            // text leaves rules, Payload and Received as they were.
            if (text == null || text.Length > 1 << 20 || !text.StartsWith(Header, StringComparison.Ordinal)) throw new FormatException("Invalid recipe packet");
            rules = Parse(text.Substring(Header.Length));
            // Stores the received text itself, so Apply sees a change only when different text
            // arrives.
            Payload = text;
            Received = true;
        }
        /// <summary>
        /// Client side: nothing is applied until some text has been accepted.
        /// </summary>
        public void Tick() { if (Received) Apply(); }
        /// <summary>
        /// Applies the rules once per ObjectDB instance and payload. Every recipe first gets its original requirements
        /// back, so a rule that was dropped stops applying.
        /// </summary>
        void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            // With no ObjectDB the recipes stay untouched and appliedTo is not updated, so the
            // next call tries again.
            if (db == null || (db == appliedTo && Payload == appliedPayload)) return;
            Restore();
            appliedTo = db; appliedPayload = Payload;
            foreach (KeyValuePair<string, KeyValuePair<string, int>[]> rule in rules)
            {
                // Changes only the first recipe whose item prefab name matches exactly. The rule
                // keys are distinct, so two rules never change the same recipe.
                Recipe recipe = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == rule.Key);
                if (recipe == null) { log("Recipe rule skipped, unknown item: " + rule.Key); continue; }
                List<Piece.Requirement> requirements = new List<Piece.Requirement>();
                foreach (KeyValuePair<string, int> resource in rule.Value)
                {
                    GameObject prefab = db.GetItemPrefab(resource.Key);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // Stops at the first resource name that has no prefab with an ItemDrop. The
                    // count check below then skips the whole rule and the recipe keeps its
                    // original requirements.
                    if (drop == null) break;
                    requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = resource.Value });
                }
                if (requirements.Count < rule.Value.Length) { log("Recipe rule skipped for " + rule.Key + ", unknown resource."); continue; }
                // Restore has just run, so this stores the original array and not one set by an
                // earlier Apply.
                originals[recipe] = recipe.m_resources;
                recipe.m_resources = requirements.ToArray();
            }
        }
        void Restore()
        {
            // Writes back into the recipe objects that were last changed, which may belong to an
            // earlier ObjectDB instance.
            foreach (KeyValuePair<Recipe, Piece.Requirement[]> original in originals) original.Key.m_resources = original.Value;
            originals.Clear();
        }
        /// <summary>
        /// Puts every original back and forgets the rules, so a server reads its file again on the next ServerTick.
        /// </summary>
        public void Reset()
        {
            Restore();
            rules.Clear(); Payload = Header; Received = false;
            // With appliedTo and appliedPayload cleared, the next Apply runs in full even for the
            // same ObjectDB and Payload.
            stamp = default(DateTime); appliedTo = null; appliedPayload = null;
        }
    }
}
