using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ValhallaMenuCompanion;

/// <summary>"key = value" flat files, the captions.txt shape.</summary>
internal static class CaptionFile
{
	internal const int MaxEntries = 2000;
	internal const int MaxTextLength = 600;

	internal const string Template =
		"# Captions for your loading-screen images.\n" +
		"# Format:   image file name = caption text\n" +
		"# The name may be written with or without its extension (sunset.png or sunset) and may contain spaces.\n" +
		"# A line starting with * gives the caption for every image that has no line of its own.\n" +
		"# Use \\n for a line break. Valheim rich text works: <b>, <i>, <size=80%>, <color=#hex>.\n" +
		"# Lines starting with # are comments. Position, size and colour are in the [LoadingScreen] settings.\n" +
		"#\n" +
		"# sunset.png = <b>Sunset over the Meadows</b>\\n<size=75%>Screenshot by Ragnar</size>\n" +
		"# * = My Valheim Server\n";

	internal static Dictionary<string, string> Parse(string text, List<string> warnings)
	{
		// Keys compare ignoring case, so "Sunset.PNG" finds the line for "sunset.png".
		var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (String.IsNullOrEmpty(text))
			return map;
		// Windows and lone '\r' line ends become '\n' first, so no line keeps a stray '\r'.
		string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
		for (int i = 0; i < lines.Length; i++)
		{
			string trimmed = lines[i].Trim();
			if (trimmed.Length == 0 || trimmed[0] == '#')
				continue;
			int at = trimmed.IndexOf('=');
			// A missing '=' or one in first place gives an empty key. The split is at the first
			// '=', so a caption may itself contain '='.
			string key = at <= 0 ? String.Empty : trimmed.Substring(0, at).Trim();
			// The two-character escape \n in the value becomes a line break.
			string value = at <= 0 ? String.Empty :
				trimmed.Substring(at + 1).Trim().Replace("\\n", "\n");
			if (key.Length == 0 || value.Length == 0)
			{
				if (warnings != null)
					warnings.Add("line " + (i + 1) + ": expected 'image.png = caption'");
				continue;
			}
			// The cut comes after escape expansion, so each line break counts as one character.
			if (value.Length > MaxTextLength)
				value = value.Substring(0, MaxTextLength);
			// The cap only stops new names. A repeated name still replaces its earlier caption,
			// and the last line for a name wins.
			if (!map.ContainsKey(key) && map.Count >= MaxEntries)
			{
				if (warnings != null)
					warnings.Add("more than " + MaxEntries + " captions; the rest are ignored");
				break;
			}
			map[key] = value;
		}
		return map;
	}

	/// <summary>
	/// Finds the caption for one file.  The exact name is tried first, then the
	/// name without its extension, then the "*" wildcard.
	/// </summary>
	internal static string Lookup(Dictionary<string, string> map, string fileName)
	{
		if (map == null || map.Count == 0 || String.IsNullOrEmpty(fileName))
			return null;
		if (map.TryGetValue(fileName, out string value))
			return value;
		int dot = fileName.LastIndexOf('.');
		// dot > 0 keeps a name like ".png" from becoming an empty key. Only the last extension
		// goes, so "a.b.png" tries "a.b".
		if (dot > 0 && map.TryGetValue(fileName.Substring(0, dot), out value))
			return value;
		return map.TryGetValue("*", out value) ? value : null;
	}
}

/// <summary>"song file name = time" flat files, the captions.txt shape again.</summary>
internal static class MusicStartTimes
{
	internal const string Template =
		"# Where each main-menu song starts playing the first time (it always loops from the very beginning).\n" +
		"# Format:   song file name = seconds   or   = minutes:seconds\n" +
		"# The name may be written with or without its extension. Songs without a line use\n" +
		"# [MenuMusic] StartSeconds.\n" +
		"#\n" +
		"# my_theme.ogg = 42\n" +
		"# Long Ballad = 1:23\n";

	/// <summary>
	/// "42" → 42, "1:23" → 83, "0.5" → 0.5; -1 when not a time.
	/// Only whole minutes before the colon, only seconds below 60 after it:
	/// "1:60" is rejected rather than guessed at.
	/// </summary>
	internal static float ParseTime(string text)
	{
		string trimmed = (text ?? String.Empty).Trim();
		if (trimmed.Length == 0)
			return -1f;
		int colon = trimmed.IndexOf(':');
		float minutes = 0f;
		if (colon >= 0)
		{
			// An empty minute part (":30"), a negative count or a non-integer rejects the whole
			// text.
			if (!Int32.TryParse(trimmed.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out int wholeMinutes) ||
			    wholeMinutes < 0)
				return -1f;
			minutes = wholeMinutes;
			trimmed = trimmed.Substring(colon + 1);
			// A second colon, as in "1:2:3", is rejected.
			if (trimmed.IndexOf(':') >= 0)
				return -1f;
		}
		// Invariant culture keeps '.' as the decimal separator in every locale. "NaN" and
		// "Infinity" parse, hence the checks below.
		if (!Single.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) ||
		    seconds < 0f || Single.IsNaN(seconds) || Single.IsInfinity(seconds))
			return -1f;
		// "90" alone is 90 seconds, but "1:90" is rejected.
		if (colon >= 0 && seconds >= 60f)
			return -1f;
		return minutes * 60f + seconds;
	}

	internal static Dictionary<string, float> Parse(string text, List<string> warnings)
	{
		var times = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
		// Shares the caption rules: comment lines, case-insensitive names, the entry cap and the
		// 600-character cut.
		Dictionary<string, string> lines = CaptionFile.Parse(text, warnings);
		foreach (KeyValuePair<string, string> line in lines)
		{
			float time = ParseTime(line.Value);
			// -1 marks failure, while 0 is a valid start.
			if (time < 0f)
			{
				if (warnings != null)
					warnings.Add(line.Key + ": '" + line.Value + "' is not a time (use 42 or 1:23)");
				continue;
			}
			times[line.Key] = time;
		}
		return times;
	}

	/// <summary>The start time for one song, or the fallback when the song is not listed.</summary>
	internal static float For(Dictionary<string, float> times, string fileName, float fallback)
	{
		// Same order as CaptionFile.Lookup, but without the "*" wildcard.
		if (times != null && !String.IsNullOrEmpty(fileName))
		{
			if (times.TryGetValue(fileName, out float time))
				return time;
			int dot = fileName.LastIndexOf('.');
			if (dot > 0 && times.TryGetValue(fileName.Substring(0, dot), out time))
				return time;
		}
		return fallback;
	}

	/// <summary>
	/// The offset actually used for a clip: the request, but only when it lies
	/// more than one second before the end of the clip; otherwise 0.
	/// </summary>
	internal static float Clamp(float requested, float clipLength)
	{
		// NaN needs its own test because NaN <= 0 is false.
		if (requested <= 0f || Single.IsNaN(requested) || clipLength <= 0f)
			return 0f;
		// With a 10-second clip, 8.5 is kept and 9.5 becomes 0. Clips of one second or less always
		// start at 0.
		return requested < clipLength - 1f ? requested : 0f;
	}
}

/// <summary>
/// Rules naming menu rows by label and optional "/tag".
/// </summary>
internal static class MenuRowFilter
{
	internal struct Rule
	{
		public string Label;
		public string Tag;   // null when the rule has no "/tag"
	}

	/// <summary>"Server Toolbox, Another Mod/MENU_ANOTHER" → two rules.</summary>
	internal static List<Rule> Parse(string text)
	{
		var rules = new List<Rule>();
		// Commas and semicolons both separate rules.
		foreach (string raw in (text ?? String.Empty).Split(new[] { ',', ';' }))
		{
			string item = raw.Trim();
			if (item.Length == 0)
				continue;
			int slash = item.IndexOf('/');
			string label = slash < 0 ? item : item.Substring(0, slash).Trim();
			// Only the first '/' splits. "Label/" gives a rule with no tag, and "/Tag" is skipped
			// for lack of a label.
			string tag = slash < 0 ? null : item.Substring(slash + 1).Trim();
			if (label.Length == 0)
				continue;
			rules.Add(new Rule { Label = label, Tag = String.IsNullOrEmpty(tag) ? null : tag });
		}
		return rules;
	}

	internal static bool Matches(List<Rule> rules, string label, string tag)
	{
		if (rules == null || String.IsNullOrWhiteSpace(label))
			return false;
		string trimmedLabel = label.Trim();
		string trimmedTag = (tag ?? String.Empty).Trim();
		foreach (Rule rule in rules)
		{
			if (!String.Equals(rule.Label, trimmedLabel, StringComparison.OrdinalIgnoreCase))
				continue;
			// A rule without a tag matches any tag, including none. A null tag compares as "".
			if (rule.Tag == null || String.Equals(rule.Tag, trimmedTag, StringComparison.OrdinalIgnoreCase))
				return true;
		}
		return false;
	}
}

/// <summary>"#RRGGBB" / "#RRGGBBAA" handling for the color settings.</summary>
internal static class HexColor
{
	/// <summary>
	/// Returns canonical upper-case "#RRGGBB(AA)" for valid input (the '#'
	/// optional), otherwise the supplied fallback.
	/// </summary>
	internal static string Normalize(string value, string fallback)
	{
		string rgb = (value ?? String.Empty).Trim();
		// Empty input stays empty and then fails the length test.
		if (rgb.Length > 0 && rgb[0] != '#')
			rgb = "#" + rgb;
		// With the '#', 4, 7 or 9 characters: #RGB, #RRGGBB or #RRGGBBAA. "ff8800" becomes
		// "#FF8800".
		if (rgb.Length != 4 && rgb.Length != 7 && rgb.Length != 9)
			return fallback;
		for (int i = 1; i < rgb.Length; i++)
			if (!Uri.IsHexDigit(rgb[i]))
				return fallback;
		return rgb.ToUpperInvariant();
	}
}
