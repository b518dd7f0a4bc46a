/*
 * Script values are computed in two steps. GetCalc returns a delegate that evaluates the
 * expression against the executing context's variables and stores the result in res, and the
 * statement then reads res. DynamicStmBlockRef turns its computed string into a key of the
 * script's block dictionary. Saving writes only the expression text, and Load always rebuilds the
 * dynamic D* kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using ExprParser;

namespace StmParser
{
	#region Inputs

	public abstract class InputNValue
	{
		/// <summary>
		/// This holds the last computed value. It is current only after the delegate from GetCalc
		/// has run for this execution.
		/// </summary>
		public double res;

		public abstract Action<ExecutingContext> GetCalc();

		public abstract void Save(BinaryWriter bw);

		public static InputNValue Load(BinaryReader br)
		{
			// Whatever subclass saved the value, it loads as a DInputNValue.
			return new DInputNValue(OptExprWrapper.Load(br));
		}
	}

	public abstract class InputSValue
	{
		public string res;

		public abstract Action<ExecutingContext> GetCalc();

		public abstract void Save(BinaryWriter bw);

		public static InputSValue Load(BinaryReader br)
		{
			return new DInputSValue(OptExprWrapper.Load(br));
		}
	}

	/// <summary>
	/// A number computed from an expression each time the statement runs.
	/// </summary>
	public class DInputNValue : InputNValue
	{
		public OptExprWrapper e;

		public DInputNValue(OptExprWrapper e)
		{
			this.e = e;
		}

		public DInputNValue(string s, StmBlock sb)
			: this(OptExprWrapper.FromExpr(Expr.FromString(s), sb.nvn, sb.svn, null)) { }

		internal void Calc(ExecutingContext ec)
		{
			object o = e.Calc(ec.nvs, ec.svs);
			// A string result is parsed in the invariant culture, so "2.5" gives 2.5 and
			// non-numeric text throws FormatException.
			res = o is string ? double.Parse((string)o, CultureInfo.InvariantCulture) : (double)o;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return Calc;
		}

		public override void Save(BinaryWriter bw)
		{
			e.Save(bw);
		}
	}

	/// <summary>
	/// A string computed from an expression each time the statement runs.
	/// </summary>
	public class DInputSValue : InputSValue
	{
		public OptExprWrapper e;

		public DInputSValue(OptExprWrapper e)
		{
			this.e = e;
		}

		public DInputSValue(string s, StmBlock sb)
			: this(OptExprWrapper.FromExpr(Expr.FromString(s), sb.nvn, sb.svn, null)) { }

		internal void Calc(ExecutingContext ec)
		{
			res = StmBase.ObjToStr(e.Calc(ec.nvs, ec.svs));
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return Calc;
		}

		public override void Save(BinaryWriter bw)
		{
			e.Save(bw);
		}
	}

	#endregion

	#region Block refs

	public abstract class StmBlockRef
	{
		public abstract StmBlock GetBlock(ExecutingContext ec);

		public abstract Action<ExecutingContext> GetCalc();

		public abstract void Save(BinaryWriter bw);

		public static StmBlockRef Load(BinaryReader br, StmBlock[] sbs)
		{
			// Every loaded reference is a dynamic one whose string is recomputed at run time.
			return new DynamicStmBlockRef(InputSValue.Load(br));
		}
	}

	/// <summary>
	/// A block named by a string computed at run time: "#name" in the current block's file, or
	/// "file#name" (just "file" for its first block) with the path relative to that file.
	/// </summary>
	public class DynamicStmBlockRef : StmBlockRef
	{
		public InputSValue s;

		public DynamicStmBlockRef(InputSValue s)
		{
			this.s = s;
		}

		public override StmBlock GetBlock(ExecutingContext ec)
		{
			// s.res must already have been filled by the delegate from GetCalc.
			string lbl = s.res, key;
			int i = lbl.IndexOf('#');
			// Key examples: "#b" inside file F gives F + "#b". "lib.txt#f" gives PathFrom(current
			// file, "lib.txt") + "#f". A bare "lib.txt" gives the resolved path + "#".
			if (i == 0)
				key = ec.curr.fname + lbl;
			else
			{
				string file = i < 0 ? lbl : lbl.Substring(0, i);
				key = Script.PathFrom(ec.curr.fname, file) + (i < 0 ? "#" : lbl.Substring(i));
			}
			StmBlock ret;
			if (!ec.scr.sbs.TryGetValue(key, out ret))
				throw new KeyNotFoundException("Label not found: " + lbl);
			return ret;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return s.GetCalc();
		}

		public override void Save(BinaryWriter bw)
		{
			s.Save(bw);
		}
	}

	#endregion
}
