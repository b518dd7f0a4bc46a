/*
 * Parses an expression by recursive descent and evaluates the resulting node tree. FromString
 * calls ParseSum, which calls ParseProduct, which calls ParseUnary, so * and / bind tighter than +
 * and -, and each level is left-associative. Every node's Calc evaluates against a dictionary of
 * number variables and a dictionary of string variables, returning either a double or a string.
 * OptExprWrapper holds an Expr for the statement classes and saves it as its source text, so
 * loading parses that text again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using StmParser;

namespace ExprParser
{
	#region Parser

	/// <summary>
	/// A parsed expression: numbers, "strings", variable names, + - * / with the usual precedence,
	/// unary minus and parentheses. + with a string on either side joins the two as text.
	/// </summary>
	public class Expr
	{
		public string text;
		public OptExprBase root;
		/// <summary>
		/// Index of the next unread character in text. All parse methods share it, and it only
		/// moves forward.
		/// </summary>
		int pos;

		public static Expr FromString(string s)
		{
			Expr e = new Expr();
			e.text = s;
			e.root = e.ParseSum();
			// Once the sum is parsed, only trailing spaces may remain, so input such as "1 2"
			// throws instead of silently evaluating to 1.
			e.SkipSpaces();
			if (e.pos != s.Length) throw e.Error();
			return e;
		}

		FormatException Error()
		{
			// pos is 0-based, so the reported position is 1-based.
			return new FormatException($"Invalid expression at position {pos + 1}: {text}");
		}

		void SkipSpaces()
		{
			while (pos < text.Length && text[pos] == ' ') pos++;
		}

		/// <summary>
		/// Takes the next character when it is one of ops and returns it, else '\0'.
		/// </summary>
		char Take(string ops)
		{
			SkipSpaces();
			// '\0' means nothing was taken. Because Take skips spaces first, a caller that gets
			// '\0' back finds pos on a non-space character.
			if (pos < text.Length && ops.IndexOf(text[pos]) >= 0) return text[pos++];
			return '\0';
		}

		OptExprBase ParseSum()
		{
			OptExprBase l = ParseProduct();
			char op;
			while ((op = Take("+-")) != '\0') l = new OptOperExpr(op, l, ParseProduct());
			return l;
		}

		OptExprBase ParseProduct()
		{
			OptExprBase l = ParseUnary();
			char op;
			while ((op = Take("*/")) != '\0') l = new OptOperExpr(op, l, ParseUnary());
			return l;
		}

		OptExprBase ParseUnary()
		{
			// Unary minus becomes 0 minus the operand and recurses, so "--2" is 0-(0-2), which is
			// 2. "-2*3" is (0-2)*3, and ParseProduct calls ParseUnary after *, which is why "x*-2"
			// parses.
			if (Take("-") != '\0') return new OptOperExpr('-', new OptNLiteralExpr(0), ParseUnary());
			if (Take("(") != '\0')
			{
				OptExprBase e = ParseSum();
				if (Take(")") == '\0') throw Error();
				return e;
			}
			int st = pos;
			if (pos < text.Length && text[pos] == '"')
			{
				// Strings have no escapes and end at the next quote, so "" gives an empty string
				// and a missing closing quote throws.
				int end = text.IndexOf('"', pos + 1);
				if (end < 0) throw Error();
				pos = end + 1;
				return new OptSLiteralExpr(text.Substring(st + 1, end - st - 1));
			}
			// A number must start with a digit, so ".5" throws. "1.2.3" is consumed whole and then
			// fails TryParse. Exponents are not read.
			if (pos < text.Length && char.IsDigit(text[pos]))
			{
				while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
				double d;
				// The invariant culture keeps '.' as the decimal point on every locale. No sign is
				// allowed, because minus is handled as a unary operator.
				if (!double.TryParse(text.Substring(st, pos - st), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)) throw Error();
				return new OptNLiteralExpr(d);
			}
			if (pos < text.Length && (char.IsLetter(text[pos]) || text[pos] == '_'))
			{
				while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
				// Names start with a letter or '_' and continue with letters, digits or '_'.
				return new OptVarExpr(text.Substring(st, pos - st));
			}
			throw Error();
		}
	}

	#endregion

	#region Nodes

	public abstract class OptExprBase
	{
		/// <summary>
		/// Returns a double or a string.
		/// </summary>
		public abstract object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs);
	}

	public class OptSLiteralExpr : OptExprBase
	{
		public string val;

		public OptSLiteralExpr(string val)
		{
			this.val = val;
		}

		public override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
		{
			return val;
		}
	}

	public class OptNLiteralExpr : OptExprBase
	{
		public double val;

		public OptNLiteralExpr(double val)
		{
			this.val = val;
		}

		public override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
		{
			return val;
		}
	}

	/// <summary>
	/// A variable, read from the numbers first, then from the strings.
	/// </summary>
	public class OptVarExpr : OptExprBase
	{
		public string name;

		public OptVarExpr(string name)
		{
			this.name = name;
		}

		public override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
		{
			double d;
			string s;
			// Numbers are checked first, so a name present in both dictionaries yields its number.
			if (nvs.TryGetValue(name, out d)) return d;
			if (svs.TryGetValue(name, out s)) return s;
			throw new KeyNotFoundException("Variable not set: " + name);
		}
	}

	public class OptOperExpr : OptExprBase
	{
		public char op;
		public OptExprBase l, r;

		public OptOperExpr(char op, OptExprBase l, OptExprBase r)
		{
			this.op = op;
			this.l = l;
			this.r = r;
		}

		public override object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
		{
			object a = l.Calc(nvs, svs), b = r.Calc(nvs, svs);
			// If either side is a string, + joins the two as text, with numbers formatted in the
			// invariant culture. For example, "n=" + -3 gives "n=-3". With any other operator, a
			// string operand makes the (double) cast throw InvalidCastException.
			if (op == '+' && (a is string || b is string)) return StmBase.ObjToStr(a) + StmBase.ObjToStr(b);
			switch (op)
			{
				case '+': return (double)a + (double)b;
				case '-': return (double)a - (double)b;
				case '*': return (double)a * (double)b;
				// Only the parser builds these nodes and it passes only + - * /, so default is
				// '/'. Division by zero gives infinity or NaN rather than an exception.
				default: return (double)a / (double)b;
			}
		}
	}

	#endregion

	#region Wrapper

	public class OptExprWrapper
	{
		public Expr e;

		public static OptExprWrapper FromExpr(Expr e, List<string> nvn, List<string> svn, List<string> ovn)
		{
			return new OptExprWrapper { e = e };
		}

		public object Calc(Dictionary<string, double> nvs, Dictionary<string, string> svs)
		{
			return e.root.Calc(nvs, svs);
		}

		/// <summary>
		/// Writes the expression's text; Load parses it again.
		/// </summary>
		public void Save(BinaryWriter bw)
		{
			// BinaryWriter writes the text with a length prefix. Load reads it back and parses it
			// again, so saved text that fails to parse throws FormatException at load time.
			bw.Write(e.text);
		}

		public static OptExprWrapper Load(BinaryReader br)
		{
			return FromExpr(Expr.FromString(br.ReadString()), null, null, null);
		}
	}

	#endregion
}
