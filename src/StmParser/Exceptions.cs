/*
 * Defines exception types that the script loader and the statements throw. Each type composes its
 * entire message in the base constructor call from its arguments.
 */
using System;
using System.Numerics;

namespace StmParser
{
	#region Exceptions

	public class InsufficientOperParamCount : Exception
	{
		/// <summary>
		/// The statement name is par[0], so both counts leave it out. For example, expected 3 with
		/// par {"Jump"} reads "Jump needs 2 parameters, got 0".
		/// </summary>
		public InsufficientOperParamCount(Script scr, int expected, string[] par)
			: base($"{par[0]} needs {expected - 1} parameters, got {par.Length - 1}: {string.Join(" ", par)}") { }
	}

	public class InvalidCompNameException : Exception
	{
		public InvalidCompNameException(Script scr, string name)
			: base($"Invalid comparison \"{name}\": use =, < or >") { }
	}

	public class InvalidComprTException : Exception
	{
		public InvalidComprTException(byte b)
			: base($"Invalid comparison code {b}") { }
	}

	public class InvalidStmBlIdException : Exception
	{
		public InvalidStmBlIdException(int id, int count)
			: base($"Block index {id} is out of range: the script has {count} blocks") { }
	}

	public class CannotConvertToIntException : Exception
	{
		public CannotConvertToIntException(object source, double val)
			: base($"Cannot convert {val} to an integer in {source}") { }
	}

	public class InvalidSleepLengthException : Exception
	{
		public InvalidSleepLengthException(Script scr, BigInteger len)
			: base($"Invalid sleep length {len} ms") { }
	}

	public class InvalidKeyCodeException : Exception
	{
		public InvalidKeyCodeException(Script scr, int code)
			: base($"Invalid key code {code}: use 1 to 254") { }
	}

	public class RefFileNotFound : Exception
	{
		public RefFileNotFound(StmBlock sb, string fname)
			: base($"File not found: {fname}" + (sb == null ? "" : $", referenced from {sb.fname}")) { }
	}

	public class InvalidLabelCharactersException : Exception
	{
		public InvalidLabelCharactersException(StmBlock sb, string label, char ch)
			: base($"Label {label} may not contain '{ch}'") { }
	}

	#endregion
}
