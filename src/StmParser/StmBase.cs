/*
 * Defines statement codes, marker interfaces and the statement base classes. StmBase.FromString
 * turns a source line into a statement: lines starting with "!" are directives, and otherwise the
 * lowercased first parameter picks the class. StmBase.Load reads the precompiled form, dispatching
 * on a group byte and a code byte. At execution each statement supplies a delegate through
 * GetCalc, while directives supply null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using ExprParser;

namespace StmParser
{
	#region Codes

	/// <summary>
	/// No member has the value 0.
	/// </summary>
	public enum ComprT : byte { equ = 1, less = 2, more = 3 }

	// Statement codes written after the group byte.
	public enum DCCode : byte { FileRef }
	public enum OMOCode : byte { MousePos, GetKey, GetKeyTrigger, GetMousePos }
	public enum SMCode : byte { Jump, JumpIf, Call, CallIf }
	public enum SCCode : byte { Suspend, Return, Halt }
	public enum OCCode : byte { Sleep, Random, Output }

	#endregion

	#region Interfaces

	public interface IJumpCallOper { }

	/// <summary>
	/// Ends its block: the loader makes no fall-through link after it.
	/// </summary>
	public interface IJumpOper : IJumpCallOper { }

	/// <summary>
	/// Ends its block; JumpBl is the block the loader splits off after it, where a return resumes.
	/// </summary>
	public interface ICallOper : IJumpCallOper
	{
		StmBlock JumpBl { get; set; }
	}

	public interface IFileRefStm
	{
		IEnumerable<OptExprBase> GetRefs();
	}

	#endregion

	#region Bases

	public abstract class StmBase
	{
		public StmBlock bl;
		public Script scr;

		public abstract Action<ExecutingContext> GetCalc();

		/// <summary>
		/// Null means unchanged.
		/// </summary>
		public virtual StmBase Optimize(Dictionary<string, double> nvs, Dictionary<string, string> svs, List<string> ovs)
		{
			return null;
		}

		/// <summary>
		/// Writes nothing: each statement writes its own group byte and code.
		/// </summary>
		public virtual void Save(BinaryWriter bw)
		{

		}

		public static string ObjToStr(object o)
		{
			// Doubles format in the invariant culture, for example 0.5 gives "0.5" and 3 gives
			// "3". Any other object is cast to string, so a non-string throws
			// InvalidCastException.
			if (o is double) return ((double)o).ToString(CultureInfo.InvariantCulture);
			return (string)o;
		}

		public static StmBase FromString(StmBlock sb, string s, string[] par)
		{
			StmBase ret;
			// The test is on the whole line s, not on par[0].
			if (s.StartsWith("!"))
				ret = DrctStmBase.FromString(sb, s);
			else
				switch (par[0].ToLowerInvariant())
				{
					case "jump": ret = new OperJump(sb, par); break;
					case "jumpif": ret = new OperJumpIf(sb, par); break;
					case "call": ret = new OperCall(sb, par); break;
					case "callif": ret = new OperCallIf(sb, par); break;
					case "susp": ret = new OperSusp(sb); break;
					case "return": ret = new OperReturn(sb); break;
					case "halt": ret = new OperHalt(sb); break;
					case "sleep": ret = new OperSleep(sb, par); break;
					case "random": ret = new OperRandom(sb, par); break;
					case "output": ret = new OperOutput(sb, par); break;
					case "mousepos": ret = new OperMousePos(sb, par); break;
					case "getkey": ret = new OperGetKey(sb, par); break;
					case "getkeytrigger": ret = new OperGetKeyTrigger(sb, par); break;
					case "getmousepos": ret = new OperGetMousePos(sb, par); break;
					default: throw new InvalidDataException("Unknown statement: " + par[0]);
				}
			// These fields are set after construction for every statement, directives included.
			ret.bl = sb;
			ret.scr = sb.scr;
			return ret;
		}

		public static StmBase Load(BinaryReader br, StmBlock[] sbs)
		{
			byte group = br.ReadByte(), code = br.ReadByte();
			// Codes fit in a byte, so group*256+code is unique per pair. For example, group 4 code
			// 2 (Call) is 1026. An unknown pair such as group 9 throws InvalidDataException.
			switch (group * 256 + code)
			{
				case 1 * 256 + (int)DCCode.FileRef: return DrctFRef.Load(br);
				case 3 * 256 + (int)OMOCode.MousePos: return OperMousePos.Load(br);
				case 3 * 256 + (int)OMOCode.GetKey: return OperGetKey.Load(br);
				case 3 * 256 + (int)OMOCode.GetKeyTrigger: return OperGetKeyTrigger.Load(br);
				case 3 * 256 + (int)OMOCode.GetMousePos: return OperGetMousePos.Load(br);
				case 4 * 256 + (int)SMCode.Jump: return OperJump.Load(br, sbs);
				case 4 * 256 + (int)SMCode.JumpIf: return OperJumpIf.Load(br, sbs);
				case 4 * 256 + (int)SMCode.Call: return OperCall.Load(br, sbs);
				case 4 * 256 + (int)SMCode.CallIf: return OperCallIf.Load(br, sbs);
				// Statements with no payload read nothing further.
				case 5 * 256 + (int)SCCode.Suspend: return new OperSusp();
				case 5 * 256 + (int)SCCode.Return: return new OperReturn();
				case 5 * 256 + (int)SCCode.Halt: return new OperHalt();
				case 6 * 256 + (int)OCCode.Sleep: return OperSleep.Load(br);
				case 6 * 256 + (int)OCCode.Random: return OperRandom.Load(br);
				case 6 * 256 + (int)OCCode.Output: return OperOutput.Load(br);
				default: throw new InvalidDataException("Unknown statement group " + group + " code " + code);
			}
		}
	}

	public abstract class OperStmBase : StmBase
	{
		/// <summary>
		/// Truncates toward zero; NaN, infinity or a value outside int throws.
		/// </summary>
		public int NumToInt(double d)
		{
			// NaN fails every comparison, so it needs its own check. The range test uses the
			// truncated value, so 2147483647.9 passes while 2147483648 and 1/0 (infinity) throw.
			if (double.IsNaN(d) || double.IsInfinity(d) || Math.Truncate(d) < int.MinValue || Math.Truncate(d) > int.MaxValue)
				throw new CannotConvertToIntException(this, d);
			// The cast truncates toward zero, so -2.7 gives -2 and 45.7 gives 45.
			return (int)d;
		}

		/// <summary>
		/// Called on every statement after a precompiled script is loaded.
		/// </summary>
		public virtual void FixPreLoadedStmBlockRefs(StmBlock[] sbs)
		{

		}
	}

	public abstract class DrctStmBase : StmBase
	{
		public override Action<ExecutingContext> GetCalc()
		{
			// Directives do nothing when the script runs.
			return null;
		}

		public static DrctStmBase FromString(StmBlock sb, string s)
		{
			if (s.StartsWith("!FRef="))
				return new DrctFRef(s.Substring("!FRef=".Length).Split(','));
			throw new InvalidDataException("Unknown directive: " + s);
		}
	}

	#endregion
}
