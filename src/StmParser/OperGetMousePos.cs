/*
 * Reads the cursor position into a stack Point through GetCursorPos and stores X and Y into the
 * variables named by x and y.
 */
namespace StmParser
{
	public partial class OperGetMousePos
	{
		unsafe internal void Calc(ExecutingContext ec)
		{
			MiscData.Point p;
			GetCursorPos(&p);
			ec.SetVar(x, p.X);
			ec.SetVar(y, p.Y);
		}
	}
}
