/*
 * Control-flow and general statements: jumps, conditional jumps, calls, return, halt, suspend,
 * sleep, random, output, and the file-reference directive. Jump-type statements set
 * ExecutingContext.next, which Script.Execute follows instead of the block's fall-through.
 * Call-type statements first push their continuation block onto ret_stack, and Execute pops it
 * when a chain ends with next null. Each Save writes the base data, a group byte and a type code,
 * then its fields. Load rebuilds those fields, resolving saved block indices against the array of
 * loaded blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Numerics;
using System.IO;

using StmParser;
using ExprParser;
using PABCSystem;

using CLabel = System.String;

namespace StmParser
{
	#region Opers

	public class OperJump : OperStmBase, IJumpOper, IJumpCallOper
	{
#pragma warning disable 649
		public StmBlockRef CalledBlock;
#pragma warning restore 649

		protected internal OperJump() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			// Overrides the block's fall-through. CalledBlock's own delegate has already run,
			// since GetCalc puts it first.
			ec.next = CalledBlock.GetBlock(ec);
		}

		public OperJump(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(scr, 2, par);
			// par[1] is the target's label text, wrapped as a string input value.
			CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1], sb));
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)SMCode.Jump);
			CalledBlock.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperJump osb = new OperJump();
			osb.CalledBlock = StmBlockRef.Load(br, sbs);
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return CalledBlock.GetCalc() + Calc;
		}
	}

	public class OperJumpIf : OperStmBase, IJumpOper, IJumpCallOper
	{
#pragma warning disable 649
		public OptExprWrapper e1, e2;
		public ComprT compr;
		public StmBlockRef CalledBlock1, CalledBlock2;
#pragma warning restore 649

		public const ComprT equ = ComprT.equ,
			less = ComprT.less,
			more = ComprT.more;

		protected internal OperJumpIf() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			// Both expressions read the context's current numeric and string variables.
			object o1 = e1.Calc(ec.nvs, ec.svs), o2 = e2.Calc(ec.nvs, ec.svs);
			// True selects CalledBlock1 and false selects CalledBlock2. The chosen block replaces
			// the fall-through as the next block run.
			ec.next = (comp_obj(o1, o2) ? CalledBlock1 : CalledBlock2).GetBlock(ec);
		}

		public override StmBase Optimize(Dictionary<string, double> nvs, Dictionary<string, string> svs, List<string> ovs)
		{
			return null;
		}

		public OperJumpIf(StmBlock sb, string[] par)
			: base()
		{
			// Indices 1 to 5 hold the left expression, a one-character comparison, the right
			// expression, then the targets for true and false. For example, a < 5 with targets x
			// and y picks x when a is below 5.
			if (par.Length < 6)
				throw new InsufficientOperParamCount(scr, 6, par);
			if (par[2].Length != 1)
				throw new InvalidCompNameException(sb.scr, par[2]);
			switch (par[2][0])
			{
				case '=':
					compr = ComprT.equ;
					break;
				case '<':
					compr = ComprT.less;
					break;
				case '>':
					compr = ComprT.more;
					break;
				default:
					throw new InvalidCompNameException(sb.scr, par[2]);
			}
			e1 = OptExprWrapper.FromExpr(Expr.FromString(par[1]), sb.nvn, sb.svn, null);
			e2 = OptExprWrapper.FromExpr(Expr.FromString(par[3]), sb.nvn, sb.svn, null);
			CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4], sb));
			CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5], sb));
		}

		internal bool comp_obj(object o1, object o2)
		{
			bool ret = false;
			// Numbers compare numerically only when both sides are doubles. Any other mix is
			// compared as text in ordinal order, so "10" < "9" holds because '1' precedes '9'.
			if (o1 is double && o2 is double)
			{
				switch (compr)
				{
					case ComprT.equ:
						ret = (double)o1 == (double)o2;
						break;
					case ComprT.less:
						ret = (double)o1 < (double)o2;
						break;
					case ComprT.more:
						ret = (double)o1 > (double)o2;
						break;
				}
			}
			else
			{
				switch (compr)
				{
					case ComprT.equ:
						ret = StmBase.ObjToStr(o1) == StmBase.ObjToStr(o2);
						break;
					case ComprT.less:
						ret = string.CompareOrdinal(StmBase.ObjToStr(o1), StmBase.ObjToStr(o2)) < 0;
						break;
					case ComprT.more:
						ret = string.CompareOrdinal(StmBase.ObjToStr(o1), StmBase.ObjToStr(o2)) > 0;
						break;
				}
			}
			return ret;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)SMCode.JumpIf);
			e1.Save(bw);
			// Load accepts only bytes 1, 2 and 3, as equ, less and more, so this cast must yield
			// one of those.
			bw.Write((byte)compr);
			e2.Save(bw);
			CalledBlock1.Save(bw);
			CalledBlock2.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperJumpIf osb = new OperJumpIf();
			osb.e1 = OptExprWrapper.Load(br);
			byte cpr = br.ReadByte();
			switch (cpr)
			{
				case 1: osb.compr = ComprT.equ; break;
				case 2: osb.compr = ComprT.less; break;
				case 3: osb.compr = ComprT.more; break;
				default: throw new InvalidComprTException(cpr);
			}
			osb.e2 = OptExprWrapper.Load(br);
			osb.CalledBlock1 = StmBlockRef.Load(br, sbs);
			osb.CalledBlock2 = StmBlockRef.Load(br, sbs);
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			// Both target delegates run before Calc, whichever branch is then taken.
			return CalledBlock1.GetCalc() + CalledBlock2.GetCalc() + Calc;
		}
	}

	public class OperCall : OperStmBase, ICallOper, IJumpCallOper
	{
#pragma warning disable 649
		public StmBlockRef CalledBlock;
#pragma warning restore 649

		protected internal OperCall() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			// The continuation block is pushed first. When the called chain ends with next null,
			// Script.Execute pops it and resumes there.
			ec.Push(next);
			ec.next = CalledBlock.GetBlock(ec);
		}

		/// <summary>
		/// Continuation block. LoadFileRef sets it through JumpBl to the block opened right after
		/// this call.
		/// </summary>
		public StmBlock next;

		public StmBlock JumpBl
		{
			get
			{
				return next;
			}
			set
			{
				next = value;
			}
		}

		public OperCall(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(scr, 2, par);
			CalledBlock = new DynamicStmBlockRef(new DInputSValue(par[1], sb));
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)SMCode.Call); // Call
			CalledBlock.Save(bw); // Block To Call
			// Writes the continuation's position in sbs.Values. It has to match the order in which
			// Script.Save writes blocks, since Load indexes the loaded block array with it.
			bw.Write(PABCSystem.PABCSystem.Numerate(bl.scr.sbs.Values, 0).First(a => a.Item2 == next).Item1);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperCall osb = new OperCall();
			osb.CalledBlock = StmBlockRef.Load(br, sbs);
			int ncind = br.ReadInt32();
			// -1 leaves next null. Any other index outside the array throws
			// InvalidStmBlIdException.
			if (ncind != -1)
			{
				if (ncind >= 0 && ncind < sbs.Length)
					osb.next = sbs[ncind];
				else throw new InvalidStmBlIdException(ncind, sbs.Length);
			}
			return osb;
		}

		/// <summary>
		/// Empty override, so Script.Load's fix-up pass changes nothing here; next is set directly
		/// in Load.
		/// </summary>
		public override void FixPreLoadedStmBlockRefs(StmBlock[] sbs)
		{

		}

		public override Action<ExecutingContext> GetCalc()
		{
			return CalledBlock.GetCalc() + Calc;
		}
	}

	public class OperCallIf : OperStmBase, ICallOper, IJumpCallOper
	{
#pragma warning disable 649
		public OptExprWrapper e1, e2;
		public ComprT compr;
		public StmBlockRef CalledBlock1, CalledBlock2;
#pragma warning restore 649

		public const ComprT equ = ComprT.equ,
			less = ComprT.less,
			more = ComprT.more;

		protected internal OperCallIf() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			// Pushed before the comparison, so whichever target is chosen returns to the same
			// continuation block.
			ec.Push(next);
			object o1 = e1.Calc(ec.nvs, ec.svs), o2 = e2.Calc(ec.nvs, ec.svs);
			ec.next = (comp_obj(o1, o2) ? CalledBlock1 : CalledBlock2).GetBlock(ec);
		}

		public StmBlock next;

		public StmBlock JumpBl
		{
			get
			{
				return next;
			}
			set
			{
				next = value;
			}
		}

		/// <summary>
		/// Takes the same operand layout as OperJumpIf. Only the continuation push differs.
		/// </summary>
		public OperCallIf(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 6)
				throw new InsufficientOperParamCount(scr, 6, par);
			if (par[2].Length != 1)
				throw new InvalidCompNameException(sb.scr, par[2]);
			switch (par[2][0])
			{
				case '=':
					compr = ComprT.equ;
					break;
				case '<':
					compr = ComprT.less;
					break;
				case '>':
					compr = ComprT.more;
					break;
				default:
					throw new InvalidCompNameException(sb.scr, par[2]);
			}
			e1 = OptExprWrapper.FromExpr(Expr.FromString(par[1]), sb.nvn, sb.svn, null);
			e2 = OptExprWrapper.FromExpr(Expr.FromString(par[3]), sb.nvn, sb.svn, null);
			CalledBlock1 = new DynamicStmBlockRef(new DInputSValue(par[4], sb));
			CalledBlock2 = new DynamicStmBlockRef(new DInputSValue(par[5], sb));
		}

		internal bool comp_obj(object o1, object o2)
		{
			bool ret = false;
			if (o1 is double && o2 is double)
			{
				switch (compr)
				{
					case ComprT.equ:
						ret = (double)o1 == (double)o2;
						break;
					case ComprT.less:
						ret = (double)o1 < (double)o2;
						break;
					case ComprT.more:
						ret = (double)o1 > (double)o2;
						break;
				}
			}
			else
			{
				switch (compr)
				{
					case ComprT.equ:
						ret = StmBase.ObjToStr(o1) == StmBase.ObjToStr(o2);
						break;
					case ComprT.less:
						ret = string.CompareOrdinal(StmBase.ObjToStr(o1), StmBase.ObjToStr(o2)) < 0;
						break;
					case ComprT.more:
						ret = string.CompareOrdinal(StmBase.ObjToStr(o1), StmBase.ObjToStr(o2)) > 0;
						break;
				}
			}
			return ret;
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)SMCode.CallIf);
			e1.Save(bw);
			bw.Write((byte)compr);
			e2.Save(bw);
			CalledBlock1.Save(bw);
			CalledBlock2.Save(bw);
			bw.Write(PABCSystem.PABCSystem.Numerate(bl.scr.sbs.Values, 0).First(a => a.Item2 == next).Item1);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			OperCallIf osb = new OperCallIf();
			osb.e1 = OptExprWrapper.Load(br);
			byte cpr = br.ReadByte();
			int ncind;
			switch (cpr)
			{
				case 1: osb.compr = ComprT.equ; break;
				case 2: osb.compr = ComprT.less; break;
				case 3: osb.compr = ComprT.more; break;
				default: throw new InvalidComprTException(cpr);
			}
			osb.e2 = OptExprWrapper.Load(br);
			osb.CalledBlock1 = StmBlockRef.Load(br, sbs);
			osb.CalledBlock2 = StmBlockRef.Load(br, sbs);
			ncind = br.ReadInt32();
			// Unlike OperCall.Load, -1 is not accepted here, so every index must fall inside the
			// block array.
			if (ncind >= 0 && ncind < sbs.Length)
				osb.next = sbs[ncind];
			else throw new InvalidStmBlIdException(ncind, sbs.Length);
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return CalledBlock1.GetCalc() + CalledBlock2.GetCalc() + Calc;
		}
	}

	public class OperSusp : OperStmBase
	{
		protected internal OperSusp() : base() { }

		public OperSusp(StmBlock bl)
			: base()
		{ this.bl = bl; this.scr = bl.scr; }

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)5);
			bw.Write((byte)SCCode.Suspend);
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return delegate (ExecutingContext ec)
			{
				// Notifies the host's susp_called callback, if one is set, then suspends the
				// thread running Script.Execute until another thread resumes it.
				if (ec.scr.susp_called != null) ec.scr.susp_called();
				System.Threading.Thread.CurrentThread.Suspend();
			};
		}
	}

	public class OperReturn : OperStmBase, IJumpOper, IJumpCallOper
	{
		protected internal OperReturn() : base() { }

		public OperReturn(StmBlock bl)
			: base()
		{ this.bl = bl; this.scr = bl.scr; }

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)5);
			bw.Write((byte)SCCode.Return);
		}

		public override Action<ExecutingContext> GetCalc()
		{
			// No delegate is returned, and Delegate.Combine in Seal skips null. As a jump-type
			// statement it ends its block without a fall-through link. The block's next is
			// therefore null, and Script.Execute pops the return stack. With an empty stack,
			// execution stops.
			return null;
		}
	}

	/// <summary>
	/// As a jump-type statement, it causes LoadFileRef to drop the lines after it until the next
	/// label.
	/// </summary>
	public class OperHalt : OperStmBase, IJumpOper, IJumpCallOper
	{
		protected internal OperHalt() : base() { }

		public OperHalt(StmBlock bl)
			: base()
		{ this.bl = bl; this.scr = bl.scr; }

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)5);
			// Halt, like Return and Suspend, writes only group 5 and its code, since it has no
			// operands.
			bw.Write((byte)SCCode.Halt);
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return delegate (ExecutingContext ec)
			{
				PABCSystem.PABCSystem.Halt();
			};
		}
	}

	public class OperSleep : OperStmBase
	{
#pragma warning disable 649
		public InputNValue l;
#pragma warning restore 649

		protected internal OperSleep() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			// The length must be finite and, after BigInteger truncates toward zero, lie in 0 to
			// int.MaxValue. For example, 2.9 sleeps 2, -0.5 becomes 0 and passes, and 3e9 throws.
			double ard = l.res;
			if (double.IsNaN(ard) || double.IsInfinity(ard))
				throw new CannotConvertToIntException(l, ard);
			BigInteger i = new BigInteger(ard);
			if (i < 0 || i > int.MaxValue)
				throw new InvalidSleepLengthException(ec.scr, i);
			PABCSystem.PABCSystem.Sleep((int)i);
		}

		public OperSleep(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(scr, 2, par);
			l = new DInputNValue(par[1], sb);
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)OCCode.Sleep);
			l.Save(bw);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperSleep osb = new OperSleep();
			osb.l = InputNValue.Load(br);
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			// l is evaluated first, so Calc reads a fresh res.
			return l.GetCalc() + Calc;
		}
	}

	public class OperRandom : OperStmBase
	{
#pragma warning disable 649
		public string vname;
#pragma warning restore 649

		protected internal OperRandom() : base() 
		{
			if (vname == null) vname = "";
		}

		public OperRandom(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(scr, 2, par);
			// par[1] is taken as a variable name, not evaluated.
			vname = par[1];
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)OCCode.Random);
			bw.Write(vname);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperRandom osb = new OperRandom();
			osb.vname = br.ReadString();
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return delegate (ExecutingContext ec)
			{
				// Overwrites or creates the numeric variable named vname with the result of
				// PABCSystem.Random.
				ec.SetVar(vname, PABCSystem.PABCSystem.Random());
			};
		}
	}

	public class OperOutput : OperStmBase
	{
#pragma warning disable 649
		public InputSValue otp;
#pragma warning restore 649

		protected internal OperOutput() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			// Without an otp handler, the evaluated text is discarded.
			var del = ec.scr.otp;
			if (del != null) del(otp.res);
		}

		public OperOutput(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 2)
				throw new InsufficientOperParamCount(scr, 2, par);
			// The operand is a string input value, evaluated by its own delegate ahead of Calc.
			otp = new DInputSValue(par[1], sb);
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)OCCode.Output);
			otp.Save(bw);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperOutput osb = new OperOutput();
			osb.otp = InputSValue.Load(br);
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return otp.GetCalc() + Calc;
		}
	}

	#endregion

	#region Drcts

	/// <summary>
	/// Lists files whose blocks the Script constructor loads after the main file. Each path is
	/// taken relative to the directory of the referencing block's file.
	/// </summary>
	public class DrctFRef : DrctStmBase, IFileRefStm
	{
#pragma warning disable 649
		public string[] fns;
#pragma warning restore 649

		protected internal DrctFRef() : base() { }

		public DrctFRef(string[] par)
			: base() { this.fns = par; }

		public IEnumerable<OptExprBase> GetRefs()
		{
			// Each name becomes a string literal expression, which Script evaluates with null
			// variable tables.
			return fns.Select<string, OptExprBase>(a => new OptSLiteralExpr(a));
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)1);
			bw.Write((byte)DCCode.FileRef);
			// The count is written first so Load can size the array before reading the names.
			bw.Write(fns.Length);
			foreach (var x in fns) bw.Write(x);
		}

		public static new DrctStmBase Load(BinaryReader br)
		{
			DrctFRef ret = new DrctFRef();
			int cnt = br.ReadInt32();
			ret.fns = new string[cnt];
			for (int i = 0; i < ret.fns.Length; i++)
				ret.fns[i] = "";
			for (int i = 0; i < ret.fns.Length; i++)
				ret.fns[i] = br.ReadString();
			return ret;
		}
	}

	#endregion
}
