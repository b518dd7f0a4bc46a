// Stand-in for the PascalABC.NET runtime (PABCSystem), which NuGet does not serve: only the
// members that the library calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace PABCSystem
{
	public static class PABCSystem
	{
		static Random rnd = new Random();

		public static bool abs(string a, string b)
		{
			return string.CompareOrdinal(a, b) < 0;
		}

		public static bool abt(string a, string b)
		{
			return string.CompareOrdinal(a, b) > 0;
		}

		public static bool abs(BigInteger a, BigInteger b)
		{
			return a < b;
		}

		public static bool abt(BigInteger a, BigInteger b)
		{
			return a > b;
		}

		public static string abq(string s, int n)
		{
			return s + n.ToString();
		}

		public static void Halt()
		{
			Environment.Exit(0);
		}

		public static void Sleep(int ms)
		{
			Thread.Sleep(ms);
		}

		public static double Random()
		{
			return rnd.NextDouble();
		}
	}
}

namespace PABCSystem_implementation______
{
	public static class PABCSystem_implementation______
	{
		public static string Remove(string s, string[] parts)
		{
			foreach (var p in parts)
				s = s.Replace(p, "");
			return s;
		}

		public static IEnumerable<Tuple<int, T>> Numerate<T>(IEnumerable<T> a, int from)
		{
			return a.Select((x, i) => Tuple.Create(i + from, x));
		}
	}
}
