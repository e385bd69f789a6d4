using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Splits text into individual sentences, handling common abbreviations and edge cases.
/// </summary>
public static class SentenceSplitter
{
	private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
	{
		"Dr",
		"Mr",
		"Mrs",
		"Ms",
		"Prof",
		"St",
		"Ave",
		"Blvd",
		"Rd",
		"Ltd",
		"Inc",
		"Corp",
		"Jr",
		"Sr",
		"vs",
		"etc",
		"i.e",
		"e.g",
		"a.m",
		"p.m",
		"am",
		"pm",
		"No",
		"Vol",
		"Rev",
		"Gen",
		"Col",
		"Sgt",
		"Capt",
		"Lt",
		"Gov",
		"Sen",
		"Rep",
		"Pres",
		"Hon",
		"Esq",
		"Ph.D",
		"M.D",
		"B.A",
		"M.A",
		"B.S",
		"M.S",
	};

	/// <summary>
	/// Checks whether the period at the given index is part of a known abbreviation.
	/// Walks backward from the period to extract the preceding word and looks it up.
	/// </summary>
	private static bool IsAbbreviationPeriod(string text, int periodIndex)
	{
		if (periodIndex <= 0)
		{
			return false;
		}

		var wordStart = periodIndex - 1;

		// Letters and inner periods between letters are collected, so for "Ph.D." the word found
		// before the final period is "Ph.D".
		while (wordStart >= 0 && (char.IsLetter(text[wordStart]) || (text[wordStart] == '.' && wordStart > 0 && char.IsLetter(text[wordStart - 1]) && char.IsLetter(text[wordStart + 1]))))
		{
			wordStart--;
		}

		// An inner period, such as the first one in "e.g.", also takes the letters after it.
		int wordEnd = periodIndex;
		while (wordEnd + 1 < text.Length && (char.IsLetter(text[wordEnd + 1]) || (text[wordEnd + 1] == '.' && char.IsLetter(text[wordEnd]) && wordEnd + 2 < text.Length && char.IsLetter(text[wordEnd + 2]))))
		{
			wordEnd++;
		}

		wordStart++;

		// Covers a period preceded by a non-letter, such as "3." or "..", which yields an empty
		// word.
		if (wordStart >= periodIndex)
		{
			return false;
		}

		string word = text.Substring(wordStart, periodIndex - wordStart);
		return Abbreviations.Contains(word)
			|| Abbreviations.Contains(word.Substring(word.LastIndexOf('.') + 1))
			|| (wordEnd > periodIndex && Abbreviations.Contains(text.Substring(wordStart, wordEnd + 1 - wordStart)));
	}

	/// <summary>
	/// Splits text into sentences using punctuation marks as delimiters.
	/// </summary>
	public static List<string> SplitIntoSentences(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return new List<string>();
		}

		var sentences = new List<string>();
		var currentSentence = new StringBuilder();
		int richTextDepth = 0;

		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			currentSentence.Append(c);

			// Track rich text tags (don't split inside them)
			if (c == '<')
			{
				richTextDepth++;
			}
			else if (c == '>')
			{
				// Clamped at zero so a stray '>' in plain text does not make the depth negative
				// and block all later splits.
				richTextDepth = Math.Max(0, richTextDepth - 1);
			}

			// Check for sentence-ending punctuation (only outside of rich text tags)
			if (richTextDepth == 0 && i + 1 < text.Length)
			{
				if (c == '.' || c == '!' || c == '?')
				{
					bool isAbbreviation = false;
					if (c == '.')
					{
						isAbbreviation = IsAbbreviationPeriod(text, i);
					}

					if (!isAbbreviation)
					{
						// Include any following punctuation (like multiple periods)
						while (i + 1 < text.Length && (text[i + 1] == '.' || text[i + 1] == '!' || text[i + 1] == '?' || text[i + 1] == '\'' || text[i + 1] == '"'))
						{
							i++;
							currentSentence.Append(text[i]);
						}

						// Include trailing whitespace
						while (i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
						{
							i++;
							currentSentence.Append(text[i]);
						}

						// Sentence complete
						if (!string.IsNullOrWhiteSpace(currentSentence.ToString()))
						{
							sentences.Add(currentSentence.ToString().Trim());
						}

						currentSentence.Clear();
					}
				}
			}
		}

		// Add remaining text as final sentence
		if (!string.IsNullOrWhiteSpace(currentSentence.ToString()))
		{
			sentences.Add(currentSentence.ToString().Trim());
		}

		return sentences;
	}

	/// <summary>
	/// Uses regex for more accurate sentence splitting with common abbreviations.
	/// </summary>
	public static List<string> SplitIntoSentencesRegex(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return new List<string>();
		}

		// Negative lookbehind on the known abbreviations followed by a period.
		// This prevents splitting after abbreviations such as "St." or "Dr.".
		string abbreviationPattern = string.Join("|", Abbreviations.Select(Regex.Escape));
		// The lookbehind rejects a whitespace run preceded by an abbreviation and its period; any
		// other whitespace after '.', '!' or '?' becomes a split point and is consumed.
		string pattern = $@"(?<!\b(?:{abbreviationPattern})\.)(?<=[.!?])\s+";

		var sentences = Regex.Split(text, pattern)
			.Select(s => s.Trim())
			.Where(s => !string.IsNullOrEmpty(s));

		return sentences.ToList();
	}

	/// <summary>
	/// Combines sentences with very short content to avoid tiny text segments.
	/// </summary>
	public static List<string> SplitIntoSentencesCombined(string text, int minSentenceLength = 20)
	{
		if (string.IsNullOrEmpty(text))
		{
			return new List<string>();
		}

		var rawSentences = SplitIntoSentences(text);
		var combinedSentences = new List<string>();
		var currentSentence = "";
		int wordCount = 0;

		foreach (var sentence in rawSentences)
		{
			currentSentence += (string.IsNullOrEmpty(currentSentence) ? "" : " ") + sentence;
			// Counts sentences consumed so far, not words; it decides whether this is the last
			// sentence.
			wordCount++;

			// If sentence has 5 or fewer words or is too short, combine with next
			int wordsInCurrent = currentSentence.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
			bool isLastSentence = wordCount >= rawSentences.Count;

			if ((wordsInCurrent > 5) && (currentSentence.Length >= minSentenceLength || isLastSentence))
			{
				combinedSentences.Add(currentSentence);
				currentSentence = "";
			}
		}

		// Add any remaining content
		if (!string.IsNullOrEmpty(currentSentence))
		{
			combinedSentences.Add(currentSentence);
		}

		return combinedSentences;
	}

	/// <summary>
	/// Conjunctions used as secondary split points when a sentence is too long.
	/// </summary>
	private static readonly string[] ClauseConjunctions = { " and ", " but ", " or ", " so ", " yet " };

	/// <summary>
	/// Splits any sentence longer than <paramref name="maxChars"/> at clause boundaries
	/// (commas, semicolons, colons, em-dashes, en-dashes, and coordinating conjunctions).
	/// </summary>
	/// <param name="sentences">Input sentence list.</param>
	/// <param name="maxChars">Maximum characters per chunk before splitting (default 200).</param>
	/// <returns>New list of trimmed chunks; a chunk stays longer than <paramref name="maxChars"/> only if it has no split point.</returns>
	public static List<string> SplitLongSentencesAtClauses(IEnumerable<string> sentences, int maxChars = 200)
	{
		var result = new List<string>();
		foreach (var sentence in sentences)
		{
			AppendSplitAtClauses(sentence, maxChars, result);
		}

		return result;
	}

	private static void AppendSplitAtClauses(string sentence, int maxChars, List<string> result)
	{
		// Null entries in the input are skipped rather than throwing.
		string trimmed = sentence?.Trim();
		if (string.IsNullOrEmpty(trimmed))
		{
			return;
		}

		if (trimmed.Length <= maxChars)
		{
			result.Add(trimmed);
			return;
		}

		int splitAt = FindBestClauseBoundary(trimmed);
		if (splitAt < 0)
		{
			// No reasonable split point – keep intact
			result.Add(trimmed);
			return;
		}

		// Each half is split again until it fits maxChars or has no boundary; every split index is
		// strictly inside the string, so both halves are shorter and recursion ends.
		AppendSplitAtClauses(trimmed.Substring(0, splitAt), maxChars, result);
		AppendSplitAtClauses(trimmed.Substring(splitAt), maxChars, result);
	}

	/// <summary>
	/// Returns the index of the best split point (the first character of the second chunk),
	/// or -1 if no acceptable boundary exists.
	/// Among candidates the one closest to the midpoint of the string wins.
	/// </summary>
	private static int FindBestClauseBoundary(string text)
	{
		var candidates = new List<int>();

		// Punctuation: split immediately after the punctuation and any trailing whitespace.
		for (int i = 1; i < text.Length - 1; i++)
		{
			if (text[i] != ',' && text[i] != ';' && text[i] != ':' && text[i] != '—' && text[i] != '–')
			{
				continue;
			}

			int splitIdx = i + 1;
			while (splitIdx < text.Length && char.IsWhiteSpace(text[splitIdx]))
			{
				splitIdx++;
			}

			if (splitIdx > 0 && splitIdx < text.Length)
			{
				candidates.Add(splitIdx);
			}
		}

		// Conjunctions
		foreach (string conj in ClauseConjunctions)
		{
			int searchFrom = 0;
			int convIdx;
			while ((convIdx = text.IndexOf(conj, searchFrom, StringComparison.OrdinalIgnoreCase)) >= 0)
			{
				// The split lands on the conjunction itself, so "rain and wind" splits into "rain"
				// and "and wind".
				candidates.Add(convIdx + 1); // split after the leading space
				searchFrom = convIdx + conj.Length;
			}
		}

		if (candidates.Count == 0)
		{
			return -1;
		}

		// Prefer candidates that fall in the middle eighty% of the text so neither
		// half is trivially tiny.
		int minIdx = text.Length / 10;
		// Example: for length 250, candidates from 25 to 225 are preferred; if none qualify, all
		// candidates are considered.
		int maxIdx = text.Length - text.Length / 10;
		var inRange = candidates.Where(c => c >= minIdx && c <= maxIdx).ToList();
		if (inRange.Count == 0)
		{
			inRange = candidates;
		}

		int mid = text.Length / 2;
		// Ties are broken in candidate order: punctuation first, then conjunctions in list order.
		return inRange.OrderBy(c => Math.Abs(c - mid)).First();
	}
}
