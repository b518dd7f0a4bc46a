// Stand-in for the PascalABC.NET runtime (PABCSystem), which NuGet does not serve: only the
// members that the library calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PABCSystem
{
	public static class PABCSystem
	{
		static Random rnd = new Random();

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

		public static IEnumerable<Tuple<int, T>> Numerate<T>(IEnumerable<T> a, int from)
		{
			return a.Select((x, i) => Tuple.Create(i + from, x));
		}
	}
}
