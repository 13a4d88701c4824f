using System;
using System.Collections.Generic;

namespace ValhallaMenuCompanion
{
internal static class RulesPagination
{
    /// <summary>
    /// Wraps the rules at wrappingUnits characters and cuts them into pages of at most
    /// pageLineLimit lines, each page joined with "\n". Balanced spreads the lines evenly over the
    /// fewest pages: 40 lines at 21 per page give two pages of 20, not 21 and 19.
    /// </summary>
    internal static List<string> WrapAndPaginate(string text, int pageLineLimit, int wrappingUnits, bool balanced)
    {
        var pages = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return pages;
        int width = Math.Max(1, wrappingUnits);
        int limit = Math.Max(1, pageLineLimit);
        var lines = new List<string>();
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            Wrap(raw, width, lines);
        // Blank lines around the whole text would only give empty space at the start or end.
        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);

        int perPage = limit;
        if (balanced)
        {
            int pageCount = (lines.Count + limit - 1) / limit;
            perPage = (lines.Count + pageCount - 1) / pageCount;
        }
        var page = new List<string>();
        foreach (string line in lines)
        {
            // A page does not open with a blank line; the page break already separates.
            if (page.Count == 0 && line.Length == 0) continue;
            page.Add(line);
            if (page.Count == perPage)
            {
                pages.Add(string.Join("\n", page.ToArray()));
                page.Clear();
            }
        }
        if (page.Count > 0) pages.Add(string.Join("\n", page.ToArray()));
        return pages;
    }

    // Word-wraps one line of the text; runs of spaces collapse to one. A word longer than a line
    // is cut into line-sized pieces. A blank line stays one blank line.
    private static void Wrap(string line, int width, List<string> lines)
    {
        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) { lines.Add(string.Empty); return; }
        string current = string.Empty;
        foreach (string whole in words)
        {
            string word = whole;
            if (word.Length > width && current.Length > 0)
            {
                lines.Add(current);
                current = string.Empty;
            }
            while (word.Length > width)
            {
                lines.Add(word.Substring(0, width));
                word = word.Substring(width);
            }
            if (current.Length == 0) current = word;
            else if (current.Length + 1 + word.Length <= width) current += " " + word;
            else
            {
                lines.Add(current);
                current = word;
            }
        }
        if (current.Length > 0) lines.Add(current);
    }
}
}
