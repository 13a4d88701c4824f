using System;
using System.Collections.Generic;
using System.Text;

namespace ValhallaMenuCompanion
{
internal enum LoadingContext { Join, Respawn, Teleport }

internal static class LoadingSets
{
    internal static LoadingContext ContextForSpawn(bool firstSpawn)
    {
        return firstSpawn ? LoadingContext.Join : LoadingContext.Respawn;
    }

    /// <summary>
    /// The context's own images, else the main images, else null. The lists themselves are
    /// returned, because callers drop broken files from them in place.
    /// </summary>
    internal static IList<string> Choose(LoadingContext context, IList<string> contextImages, IList<string> mainImages)
    {
        if (contextImages != null && contextImages.Count > 0) return contextImages;
        // Teleport has its own overlay image; without teleport images it keeps Valheim's look
        // rather than showing the spawn pictures.
        if (context != LoadingContext.Teleport && mainImages != null && mainImages.Count > 0) return mainImages;
        return null;
    }

    internal static int NextIndex(int count, int last, bool sequential, System.Random random)
    {
        if (count <= 0) return -1;
        if (!sequential) return random.Next(count);
        // A negative or out-of-range last index (no pick yet, or a list that shrank) starts over.
        return last < 0 || last + 1 >= count ? 0 : last + 1;
    }

    internal static string FolderFor(LoadingContext context)
    {
        switch (context)
        {
            case LoadingContext.Respawn: return "respawn";
            case LoadingContext.Teleport: return "teleport";
            default: return "join";
        }
    }

    internal static float SlideSeconds(float setting)
    {
        // 0 or less keeps one image per screen; NaN counts as 0 too. Anything else is at least 3 s,
        // so images never flicker past.
        if (!(setting > 0f)) return 0f;
        return Math.Max(3f, setting);
    }

    internal static bool SlideDue(float slideSeconds, int count, float shownAt, float now)
    {
        return slideSeconds > 0f && count > 1 && now - shownAt >= slideSeconds;
    }

    /// <summary>
    /// Deals every name once, in random order, before any name repeats. Only names are kept, so
    /// the list may change between calls: vanished names drop out and new names join this round.
    /// </summary>
    internal sealed class ShuffleDeck
    {
        // Read and written by FormatDecks/ParseDecks: the names not dealt yet in this round, and
        // the name dealt last.
        internal readonly List<string> remaining = new List<string>();
        internal string last;
        // The names of the previous call, to tell new names from dealt ones. Null until the first
        // deal, so a deck read from the file counts every name it does not list as dealt.
        private HashSet<string> known;

        internal int Next(IList<string> names, System.Random random)
        {
            if (names == null || names.Count == 0) return -1;
            var present = new HashSet<string>(names, StringComparer.Ordinal);
            remaining.RemoveAll(n => !present.Contains(n));
            if (known != null)
                foreach (string n in names)
                    if (!known.Contains(n) && !remaining.Contains(n)) remaining.Add(n);
            known = present;
            bool newRound = remaining.Count == 0;
            if (newRound) remaining.AddRange(present);
            int pick = random.Next(remaining.Count);
            // A new round does not open with the name that closed the previous one.
            if (newRound && remaining.Count > 1 && remaining[pick] == last)
                pick = (pick + 1 + random.Next(remaining.Count - 1)) % remaining.Count;
            last = remaining[pick];
            remaining.RemoveAt(pick);
            return names.IndexOf(last);
        }
    }

    /// <summary>
    /// Reads loading_shuffle.txt: "folder = a.png | b.png || c.png", the names not dealt yet, then
    /// after "||" the one dealt last. Lines that do not fit are skipped.
    /// </summary>
    internal static Dictionary<string, ShuffleDeck> ParseDecks(string text)
    {
        var decks = new Dictionary<string, ShuffleDeck>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return decks;
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1);
            if (key.Length == 0) continue;
            var deck = new ShuffleDeck();
            int split = value.IndexOf("||", StringComparison.Ordinal);
            if (split >= 0)
            {
                string last = value.Substring(split + 2).Trim();
                deck.last = last.Length > 0 ? last : null;
                value = value.Substring(0, split);
            }
            foreach (string part in value.Split('|'))
            {
                string name = part.Trim();
                if (name.Length > 0 && !deck.remaining.Contains(name)) deck.remaining.Add(name);
            }
            decks[key] = deck;
        }
        return decks;
    }

    internal static string FormatDecks(Dictionary<string, ShuffleDeck> decks)
    {
        var text = new StringBuilder();
        text.Append("# Shuffle state of Valhalla Menu Companion: per folder, the files not shown yet in this round,\n");
        text.Append("# then after || the one shown last. Delete this file to start a new shuffle.\n");
        if (decks == null) return text.ToString();
        foreach (var pair in decks)
        {
            ShuffleDeck deck = pair.Value;
            if (deck == null) continue;
            var names = new List<string>();
            // A name that would break the line format is left out; after a restart it counts as
            // shown until the next round.
            foreach (string name in deck.remaining)
                if (Fits(name)) names.Add(name);
            text.Append(pair.Key).Append(" = ").Append(string.Join(" | ", names.ToArray()));
            if (Fits(deck.last)) text.Append(" || ").Append(deck.last);
            text.Append('\n');
        }
        return text.ToString();
    }

    private static bool Fits(string name)
    {
        return !string.IsNullOrEmpty(name) && name.Trim() == name && name.IndexOfAny(new[] { '|', '\r', '\n' }) < 0;
    }
}
}
