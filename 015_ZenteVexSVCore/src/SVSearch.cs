/*
 * Finds a fixed pattern inside a range of a StringBuilder using Boyer-Moore. The constructor
 * computes the bad-character table, the suffix lengths and the good-suffix table from the pattern
 * once, so one instance can be matched against many buffers. Match compares right to left and, on
 * a mismatch, jumps ahead by the larger of the two table shifts. The case-insensitive mode
 * compares lowered characters and steps by one position.
 */
using System;
using System.Text;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Summary description for SVSearch.
	/// </summary>
	public class SVSearch
	{
		private int[] m_badCharacterShift;
		private int[] m_goodSuffixShift;
		private int[] m_suffixes;
		private string m_pattern;

		public SVSearch(string pattern)
		{
			m_pattern = pattern;
			m_badCharacterShift = BuildBadCharacterShift(pattern);
			m_suffixes = FindSuffixes(pattern);
			m_goodSuffixShift = BuildGoodSuffixShift(pattern, m_suffixes);
		}

		/// <summary>
		/// Only characters below 256 get a table entry; any other character, and any character
		/// absent from the pattern, shifts by the full pattern length. The last pattern character
		/// is left out so that it never yields a shift of 0. For "abc" the table gives a=2, b=1 and
		/// 3 for everything else.
		/// </summary>
		private int[] BuildBadCharacterShift(string pattern)
		{
			int[] badCharShift = new int[256];
			for (int i = 0; i < badCharShift.Length; i++)
			{
				badCharShift[i] = pattern.Length;
			}
			for (int i = 0; i < pattern.Length - 1; i++)
			{
				if (pattern[i] < badCharShift.Length)
				{
					badCharShift[(int)pattern[i]] = pattern.Length - i - 1;
				}
			}
			return badCharShift;
		}

		/// <summary>
		/// suffixes[i] is the length of the longest substring ending at i that is also a suffix of
		/// the pattern. f and g bound the last such match so that earlier results can be reused.
		/// For "abc", suffixes[0..2] is 0, 0, 3.
		/// </summary>
		private int[] FindSuffixes(string pattern)
		{
			int f = 0;
			int g;
			int patternLength = pattern.Length;
			int[] suffixes = new int[pattern.Length + 1];

			suffixes[patternLength - 1] = patternLength;
			g = patternLength - 1;
			for (int i = patternLength - 2; i >= 0; i--)
			{
				if (i > g && suffixes[i + patternLength - 1 - f] < i - g)
				{
					suffixes[i] = suffixes[i + patternLength - 1 - f];
				}
				else
				{
					if (i < g)
					{
						g = i;
					}
					f = i;
					while (g >= 0 && pattern[g] == pattern[g + patternLength - 1 - f])
					{
						g--;
					}
					suffixes[i] = f - g;
				}
			}
			return suffixes;
		}

		private int[] BuildGoodSuffixShift(string pattern, int[] suff)
		{
			int i;
			int j = 0;
			int patternLength = pattern.Length;
			int[] goodSuffixShift = new int[pattern.Length + 1];
			for (i = 0; i < patternLength; i++)
			{
				goodSuffixShift[i] = patternLength;
			}
			for (i = patternLength - 1; i >= -1; i--)
			{
				if (i == -1 || suff[i] == i + 1)
				{
					for (; j < patternLength - 1 - i; j++)
					{
						if (goodSuffixShift[j] == patternLength)
						{
							goodSuffixShift[j] = patternLength - 1 - i;
						}
					}
				}
			}
			for (i = 0; i <= patternLength - 2; i++)
			{
				goodSuffixShift[patternLength - 1 - suff[i]] = patternLength - 1 - i;
			}
			return goodSuffixShift;
		}

		public int Match(StringBuilder theStringBuilder, int theStartingIndex, int theLength)
		{
			return Match(theStringBuilder, theStartingIndex, theLength, false);
		}

		/// <summary>
		/// Determine if the search pattern matches a specified section in the StringBuilder.
		/// </summary>
		/// <param name="theStringBuilder"></param>
		/// <param name="theStartingIndex"></param>
		/// <param name="theLength"></param>
		/// <returns></returns>
		public int Match(StringBuilder theStringBuilder, int theStartingIndex, int theLength, bool caseInsensitive)
		{
			int result = -1;
			int patternLength = this.m_pattern.Length;

			// Don't scan pass the end of the StringBuilder.
			int endIndex = Math.Min(theStartingIndex + theLength, theStringBuilder.Length);

			for (int i = theStartingIndex; i <= endIndex - patternLength; )
			{
				int j;
				if (caseInsensitive)
				{
					// The shift tables are built from the pattern as given, so case-insensitive
					// matching advances one position at a time instead of using them.
					for (j = patternLength - 1; j >= 0 && Char.ToLower(m_pattern[j]) == Char.ToLower(theStringBuilder[j + i]); j--)
					{
					}
				}
				else
				{
					for (j = patternLength - 1; j >= 0 && this.m_pattern[j] == theStringBuilder[j + i]; j--)
					{
					}
				}
				if (j < 0)
				{
					result = i;
					break;
				}
				if (caseInsensitive)
				{
					i++;
					continue;
				}
				int bytesToAdvance = patternLength;
				if (theStringBuilder[j + i] < m_badCharacterShift.Length)
				{
					bytesToAdvance = m_badCharacterShift[(int) theStringBuilder[j + i]];
				}

				// Example with "abc": a mismatch at j=2 against 'x' gives max(goodSuffix[2]=1,
				// 3-3+1+2=3), a shift of 3. A mismatch there against 'a' gives max(1, 2-3+1+2=2),
				// a shift of 2, which lines that 'a' up with the pattern's first character.
				i += Math.Max(m_goodSuffixShift[j], bytesToAdvance - patternLength + 1 + j);
			}
			return result;
		}
	}
}
