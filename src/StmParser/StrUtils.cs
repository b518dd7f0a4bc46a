using System.Collections.Generic;

namespace StmParser
{
	public static class StrUtils
	{
		/// <summary>
		/// Splits s at ch like string.Split, but never inside "double quotes" or (parentheses);
		/// c is the most parts, -1 for no limit. Empty parts stay.
		/// </summary>
		public static string[] SmartSplit(string s, char ch, int c)
		{
			var ret = new List<string>();
			int depth = 0, start = 0;
			bool quoted = false;
			for (int i = 0; i < s.Length && ret.Count + 1 != c; i++)
			{
				if (s[i] == '"') quoted = !quoted;
				else if (quoted) continue;
				else if (s[i] == '(') depth++;
				else if (s[i] == ')') depth--;
				else if (s[i] == ch && depth == 0)
				{
					ret.Add(s.Substring(start, i - start));
					start = i + 1;
				}
			}
			ret.Add(s.Substring(start));
			return ret.ToArray();
		}
	}
}
