using System;
using System.Threading;

using StmParser;

namespace Run
{
	/// <summary>
	/// Runs a script file (text or precompiled): Run.exe script.txt. With a second file name it
	/// saves the precompiled form there instead: Run.exe script.txt out.pc.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Run.exe script.txt [out.pc]");
				return 2;
			}
			Script scr = new Script(args[0]);
			if (args.Length > 1)
			{
				scr.Save(args[1]);
				return 0;
			}
			scr.otp = Console.WriteLine;
			var suspended = new AutoResetEvent(false);
			scr.susp_called = delegate
			{
				Console.WriteLine("Suspended: press Enter to resume");
				suspended.Set();
			};
			int code = 0;
			Thread t = new Thread(delegate ()
			{
				try
				{
					scr.Execute();
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message);
					code = 1;
				}
			});
			t.Start();
			while (t.IsAlive)
				if (suspended.WaitOne(100))
				{
					Console.ReadLine();
					// The script thread suspends itself right after the callback.
					while ((t.ThreadState & ThreadState.Suspended) == 0) Thread.Sleep(1);
					t.Resume();
				}
			return code;
		}
	}
}
