/*
 * Statements that declare user32 functions for the mouse pointer and keyboard state. Each type has
 * a parsing constructor that takes operand text and a parameterless constructor for Load. Save
 * writes the shared base data, then group byte 3 and a type code. Each Load reads back, in Save's
 * order, the fields written after that code. GetCalc returns the delegate that the owning block
 * combines when it is sealed.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Numerics;

using StmParser;
using ExprParser;
using PABCSystem;

namespace StmParser
{
	#region Opers

	public class OperMousePos : OperStmBase
	{
#pragma warning disable 649
		/// <summary>
		/// Operand values. Their res is filled by their own GetCalc delegates, which run before
		/// Calc.
		/// </summary>
		public InputNValue x, y;
#pragma warning restore 649

		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		public static extern void SetCursorPos(int x, int y);

		protected internal OperMousePos() : base() { }

		internal void Calc(ExecutingContext ec)
		{
			SetCursorPos(NumToInt(x.res), NumToInt(y.res));
		}

		public OperMousePos(StmBlock sb, string[] par)
			: base()
		{
			// par[1] and par[2] are the x and y operands, so fewer than three entries throws.
			if (par.Length < 3)
				throw new InsufficientOperParamCount(scr, 3, par);
			x = new DInputNValue(par[1], sb);
			y = new DInputNValue(par[2], sb);
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)OMOCode.MousePos);
			x.Save(bw);
			y.Save(bw);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperMousePos osb = new OperMousePos();
			osb.x = InputNValue.Load(br);
			osb.y = InputNValue.Load(br);
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			// Delegate addition runs in order: x is evaluated, then y, then Calc reads both
			// results.
			return x.GetCalc() + y.GetCalc() + Calc;
		}
	}

	public class OperGetKey : OperStmBase
	{
#pragma warning disable 649
		public InputNValue kk;
		public string vname;
#pragma warning restore 649

		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		public static extern byte GetKeyState(byte nVirtKey);

		protected internal OperGetKey() : base() 
		{
			// vname is always null at this point, so this sets it to "" until Load assigns the
			// name read from the stream.
			if (vname == null) vname = "";
		}

		internal void Calc(ExecutingContext ec)
		{
			int kk = NumToInt(this.kk.res);
			// Key codes outside 1 to 254 are refused, which also keeps the byte cast below
			// lossless. For example, 300 throws instead of wrapping to 44.
			if (kk < 1 || kk > 254) throw new InvalidKeyCodeException(scr, kk);
			bool res = ((GetKeyState((byte)kk)) & 128) == 128;
			// The named numeric variable receives 1.0 when bit 128 of the reported state is set,
			// else 0.0.
			ec.SetVar(vname, !res ? 0.0 : 1.0);
		}

		public OperGetKey(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 3)
				throw new InsufficientOperParamCount(scr, 3, par);
			kk = new DInputNValue(par[1], sb);
			vname = par[2];
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)OMOCode.GetKey);
			kk.Save(bw);
			bw.Write(vname);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperGetKey osb = new OperGetKey();
			osb.kk = InputNValue.Load(br);
			osb.vname = br.ReadString();
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return kk.GetCalc() + Calc;
		}
	}

	public class OperGetKeyTrigger : OperStmBase
	{
#pragma warning disable 649
		public InputNValue kk;
		public string vname;
#pragma warning restore 649

		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		public static extern byte GetKeyState(byte nVirtKey);

		protected internal OperGetKeyTrigger() : base() 
		{
			if (vname == null) vname = "";
		}

		internal void Calc(ExecutingContext ec)
		{
			int kk = NumToInt(this.kk.res);
			if (kk < 1 || kk > 254) throw new InvalidKeyCodeException(scr, kk);
			// Same as OperGetKey.Calc, except that bit 1, the toggle bit of GetKeyState, decides
			// the result.
			bool res = ((GetKeyState((byte)kk)) & 1) == 1;
			ec.SetVar(vname, !res ? 0.0 : 1.0);
		}

		public OperGetKeyTrigger(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 3)
				throw new InsufficientOperParamCount(scr, 3, par);
			kk = new DInputNValue(par[1], sb);
			vname = par[2];
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)OMOCode.GetKeyTrigger);
			kk.Save(bw);
			bw.Write(vname);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperGetKeyTrigger osb = new OperGetKeyTrigger();
			osb.kk = InputNValue.Load(br);
			osb.vname = br.ReadString();
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return kk.GetCalc() + Calc;
		}
	}

	public partial class OperGetMousePos : OperStmBase
	{
#pragma warning disable 649
		/// <summary>
		/// Stored as raw text, not parsed into input values, so nothing is evaluated before Calc.
		/// </summary>
		public string x;
		public string y;
#pragma warning restore 649

		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		public unsafe static extern void GetCursorPos(MiscData.Point* p);

		protected internal OperGetMousePos() : base() 
		{
			if (x == null) x = "";
			if (y == null) y = "";
		}

		public OperGetMousePos(StmBlock sb, string[] par)
			: base()
		{
			if (par.Length < 3)
				throw new InsufficientOperParamCount(scr, 3, par);
			x = par[1];
			y = par[2];
		}

		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((byte)3);
			bw.Write((byte)OMOCode.GetMousePos);
			bw.Write(x);
			bw.Write(y);
		}

		public static new OperStmBase Load(BinaryReader br)
		{
			OperGetMousePos osb = new OperGetMousePos();
			osb.x = br.ReadString();
			osb.y = br.ReadString();
			return osb;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			// No operand delegates precede Calc because x and y are kept as plain strings.
			return Calc;
		}
	}



	#endregion
}
