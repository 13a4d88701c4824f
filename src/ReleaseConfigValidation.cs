/*
 * Checks and parses user-supplied settings and text files. Server addresses and https links are
 * validated before any menu row or Quick Connect uses them. LegacyUpgrade reads a raw .cfg text
 * with a small INI reader to spot settings written in an older layout. LoadingTipsFile and
 * TooltipFile turn user text files into capped lists and maps. TooltipRotation decides which of an
 * item's several lines a hover shows.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ValhallaMenuCompanion
{
internal static class ReleaseConfigValidation
{
    /// <summary>
    /// normalized holds the trimmed text even when the check fails. Any IP literal passes, IPv6
    /// included. Other text must be a DNS host name with no colon, so "host.example:2456" is
    /// rejected.
    /// </summary>
    internal static bool TryGetServerAddress(string input, out string normalized)
    {
        normalized = (input ?? string.Empty).Trim();
        if (normalized.Length == 0 || normalized.Length > 253 ||
            normalized.IndexOf("your-server", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        foreach (char c in normalized)
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '/' || c == '\\' || c == '?' || c == '#' || c == '@')
                return false;

        IPAddress address;
        if (IPAddress.TryParse(normalized, out address)) return true;
        return normalized.IndexOf(':') < 0 && Uri.CheckHostName(normalized) == UriHostNameType.Dns;
    }

    internal static bool TryGetHttpsUrl(string input, out Uri url)
    {
        url = null;
        Uri parsed;
        if (!Uri.TryCreate((input ?? string.Empty).Trim(), UriKind.Absolute, out parsed) ||
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(parsed.Host) || !string.IsNullOrEmpty(parsed.UserInfo)) return false;
        url = parsed;
        return true;
    }
}


internal struct LegacyUpgrade
{
    /// <summary>
    /// Each flag marks a feature whose older settings are present but whose Enabled key is not yet
    /// written.
    /// </summary>
    internal bool QuickConnect, Rules, Discord;
    internal bool Any { get { return QuickConnect || Rules || Discord; } }

    /// <summary>
    /// Rules is only checked when QuickConnect is flagged. Discord is judged on its own, and a link
    /// containing YOURINVITE does not count.
    /// </summary>
    internal static LegacyUpgrade Detect(string cfgText)
    {
        var result = new LegacyUpgrade();
        if (string.IsNullOrEmpty(cfgText)) return result;
        var sections = ParseIni(cfgText);
        string quickAddress = Get(sections, "QuickConnect", "ServerAddress");
        string normalizedAddress;
        if (Get(sections, "QuickConnect", "Enabled") == null &&
            ReleaseConfigValidation.TryGetServerAddress(quickAddress, out normalizedAddress))
        {
            result.QuickConnect = true;
            if (Get(sections, "Rules", "Enabled") == null &&
                (IsTrue(Get(sections, "Rules", "RequireAcceptance")) ||
                 IsTrue(Get(sections, "Rules", "ShowViewRulesButton")))) result.Rules = true;
        }
        string discordUrl = Get(sections, "Discord", "URL");
        Uri discord;
        if (Get(sections, "Discord", "Enabled") == null &&
            ReleaseConfigValidation.TryGetHttpsUrl(discordUrl, out discord) &&
            discord.AbsoluteUri.IndexOf("YOURINVITE", StringComparison.OrdinalIgnoreCase) < 0) result.Discord = true;
        return result;
    }

    /// <summary>
    /// Trims the value and ignores case. Null or any text other than "true" gives false.
    /// </summary>
    private static bool IsTrue(string v)
    {
        return string.Equals((v ?? string.Empty).Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when either the section or the key is missing. Callers use that null to mean
    /// "not set".
    /// </summary>
    private static string Get(Dictionary<string, Dictionary<string, string>> sections, string section, string key)
    {
        Dictionary<string, string> values;
        string value;
        if (!sections.TryGetValue(section, out values) || !values.TryGetValue(key, out value)) return null;
        return value;
    }

    private static Dictionary<string, Dictionary<string, string>> ParseIni(string text)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> current = null;
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                string name = line.Substring(1, line.Length - 2).Trim();
                if (!sections.TryGetValue(name, out current))
                    sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            int eq = line.IndexOf('=');
            if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return sections;
    }
}
internal static class LoadingTipsFile
{
    internal const int MaxTips = 500;
    internal const int MaxTipLength = 600;

    internal const string Template =
        "# Custom loading-screen tips for Valhalla Menu Companion.\n" +
        "# One tip per line. Lines starting with # are comments; blank lines are ignored.\n" +
        "# Valheim rich text works: <b>bold</b>, <i>italic</i>, <color=#E8C97A>gold</color>.\n" +
        "# Valheim localization tokens such as $loadscreen_tip1 also work.\n" +
        "# [LoadingScreen] TipsMode chooses Replace (only these), Append (vanilla + these) or Off.\n" +
        "# While this file has no tips, the vanilla tips are shown.\n" +
        "#\n" +
        "# Welcome, warrior! Read the server rules from the main menu at any time.\n";

    /// <summary>
    /// Both \r\n and lone \r count as line breaks. Each tip is trimmed and cut to 600 characters,
    /// and reading stops once 500 tips are collected.
    /// </summary>
    internal static List<string> Parse(string text)
    {
        var tips = new List<string>();
        if (string.IsNullOrEmpty(text)) return tips;
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line.Length > MaxTipLength) line = line.Substring(0, MaxTipLength);
            tips.Add(line);
            if (tips.Count >= MaxTips) break;
        }
        return tips;
    }

    /// <summary>
    /// With 3 vanilla and 2 custom tips, Replace gives 2, Append gives 5, and Off or any unknown
    /// mode gives 3. Replace with no custom tips falls back to the vanilla tips.
    /// </summary>
    internal static List<string> Compose(IList<string> vanilla, IList<string> custom, string mode)
    {
        bool hasCustom = custom != null && custom.Count > 0;
        var result = new List<string>();
        if (string.Equals(mode, "Replace", StringComparison.OrdinalIgnoreCase) && hasCustom)
        {
            result.AddRange(custom);
            return result;
        }
        if (vanilla != null) result.AddRange(vanilla);
        if (string.Equals(mode, "Append", StringComparison.OrdinalIgnoreCase) && hasCustom)
            result.AddRange(custom);
        return result;
    }
}

internal static class TooltipFile
{
    internal const int MaxEntries = 5000;
    internal const int MaxTextLength = 2000;

    internal const string Template =
        "# Extra item tooltip text for Valhalla Menu Companion.\n" +
        "# Format:   ItemPrefabName = text\n" +
        "# The key is the item's prefab name (SwordIron, ArmorBronzeChest, ...) or its name token\n" +
        "# ($item_sword_iron). Keys are not case-sensitive. Use \\n for a line break.\n" +
        "# Repeating a key adds another line; with [Tooltips] MultipleLines = Random one of them is shown\n" +
        "# per hover instead (each once before any repeats). Valheim rich text works: <b>, <i>, <color=#hex>.\n" +
        "# The text is added at the bottom of the tooltip in [Tooltips] TextColor.\n" +
        "#\n" +
        "# SwordIron = Forged in the fires of the north.\n" +
        "# SwordIron = <i>Favoured by the jarls of the north.</i>\n";

    /// <summary>
    /// Joins each key's lines with newlines into one text.
    /// </summary>
    internal static Dictionary<string, string> Parse(string text, List<string> warnings)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in ParseEntries(text, warnings))
            result[pair.Key] = string.Join("\n", pair.Value.ToArray());
        return result;
    }

    /// <summary>
    /// Warnings number lines from 1. A literal \n in a value becomes a line break. A key with a
    /// space, an empty key or an empty value is skipped with a warning. A repeated key adds to its
    /// list without counting toward MaxEntries. The first new key past 5000 stops the read, so
    /// every later line, repeats included, is dropped.
    /// </summary>
    internal static Dictionary<string, List<string>> ParseEntries(string text, List<string> warnings)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return result;
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int eq = line.IndexOf('=');
            if (eq <= 0)
            {
                if (warnings != null) warnings.Add("line " + (i + 1) + ": expected 'ItemPrefabName = text'");
                continue;
            }
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
            if (key.Length == 0 || value.Length == 0 || key.IndexOf(' ') >= 0)
            {
                if (warnings != null) warnings.Add("line " + (i + 1) + ": empty text or a space in the item name");
                continue;
            }
            if (value.Length > MaxTextLength) value = value.Substring(0, MaxTextLength);
            List<string> bucket;
            if (result.TryGetValue(key, out bucket))
            {
                bucket.Add(value);
                continue;
            }
            if (result.Count >= MaxEntries)
            {
                if (warnings != null) warnings.Add("more than " + MaxEntries + " items; the rest are ignored");
                break;
            }
            result[key] = new List<string> { value };
        }
        return result;
    }
}

// Stateful "Random" policy: reuse the visible line for a short hold so hovering does not
// reshuffle, then move along a shuffled deck of the item's lines.
internal sealed class TooltipRotation
{
    /// <summary>
    /// Measured in the same units as the now passed to Pick, which is seconds by this name.
    /// </summary>
    internal const double HoldSeconds = 0.75;

    private sealed class State
    {
        public string Current;
        public double LastSeen = double.NegativeInfinity;
        public readonly LoadingSets.ShuffleDeck Deck = new LoadingSets.ShuffleDeck();
    }

    private readonly Dictionary<string, State> states =
        new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);

    internal string Pick(string key, IList<string> lines, double now, System.Random random)
    {
        if (lines == null || lines.Count == 0) return null;
        if (lines.Count == 1) return lines[0];
        State state;
        // Single-line keys return before this point, so only items with several lines keep state.
        if (!states.TryGetValue(key, out state)) states[key] = state = new State();
        // Within the hold, a hover that is still going keeps its line. Each return refreshes
        // LastSeen, so steady hovering never reshuffles. For example, a pick at 10.0 repeats at
        // 10.5, but the next hover at 11.4 draws anew.
        if (state.Current != null && now - state.LastSeen < HoldSeconds && lines.Contains(state.Current))
        {
            state.LastSeen = now;
            return state.Current;
        }
        int index = state.Deck.Next(lines, random);
        // A negative deck index falls back to the first line.
        state.Current = index >= 0 ? lines[index] : lines[0];
        state.LastSeen = now;
        return state.Current;
    }

    /// <summary>
    /// Drops every key's hold and deck, so the next hover on each item starts fresh.
    /// </summary>
    internal void Clear() { states.Clear(); }
}
}
