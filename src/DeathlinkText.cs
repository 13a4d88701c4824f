using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
	/// <summary>Pure helpers for the Deathlink window (no Unity objects).</summary>
	internal static class DeathlinkText
	{
		/// <summary>
		/// Removes rich-text tags such as "<color=#FFCC33>" so only the plain
		/// text is left.
		/// </summary>
		internal static string StripRichText(string text)
		{
			if (String.IsNullOrEmpty(text))
				return "";
			var output = new StringBuilder(text.Length);
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (c == '<')
				{
					int close = text.IndexOf('>', i + 1);
					// "<>", a '<' with no '>' after it, or a line break before the '>' leave the
					// '<' as literal text.
					if (close > i + 1 && text.IndexOf('\n', i, close - i) < 0 &&
					    LooksLikeTag(text, i + 1, close))
					{
						i = close + 1;   // drop the tag
						continue;
					}
				}
				output.Append(c);
				i++;
			}
			return output.ToString();
		}

		/// <summary>"&lt;" followed by ">" may be meant literally; tags start with a letter, "/" or "#".</summary>
		private static bool LooksLikeTag(string text, int start, int end)
		{
			char first = text[start];
			// "</>" and "</3>" are kept as text.
			if (first == '/')
				return end > start + 1 && Char.IsLetter(text[start + 1]);
			// '#' admits colour shorthand like "<#FFCC33>", while "<3>" stays as text.
			return Char.IsLetter(first) || first == '#';
		}

		internal static bool IsBlank(string text)
		{
			// Text made only of tags and whitespace counts as blank, as do null and empty.
			string visible = StripRichText(text);
			foreach (char c in visible)
				if (!Char.IsWhiteSpace(c))
					return false;
			return true;
		}

		/// <summary>
		/// Keeps the scale between 0.8 and 2.2; 1.4 when the value is not a number.
		/// </summary>
		internal static float ClampScale(float value)
		{
			if (Single.IsNaN(value) || Single.IsInfinity(value))
				return 1.4f;
			// 3 becomes 2.2 and 0.5 becomes 0.8.
			return Math.Max(0.8f, Math.Min(2.2f, value));
		}

		/// <summary>Runs the action on the value and hands the value on.</summary>
		internal static T Let<T>(this T value, Action<T> action)
		{
			action(value);
			return value;
		}
	}

	/// <summary>
	/// Lets the owner update the Deathlink window in LateUpdate every frame.
	/// </summary>
	internal sealed class DeathlinkWindowSync : MonoBehaviour
	{
		internal DeathlinkRestyle Owner;

		/// <summary>
		/// LateUpdate runs after every Update of the frame. With no Owner set it does nothing.
		/// </summary>
		private void LateUpdate()
		{
			if (Owner != null)
				Owner.Tick();
		}
	}
}
