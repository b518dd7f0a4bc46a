/*
 * xUnit tests that write scripts into a fresh temporary directory, run them, and collect each
 * Output line through the otp callback. The Jobs tests check each statement's behavior, that a
 * precompiled file runs like its text source, and that the console runner works. The Errors tests
 * check which exception each bad line or corrupt precompiled file raises.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

using StmParser;
using Xunit;

namespace StmParser.Tests
{
	public class ScriptTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own directory, which
		/// Dispose deletes with its contents.
		/// </summary>
		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ScriptTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		string Write(string name, params string[] lines)
		{
			string p = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(p));
			// Lines are joined with "\n" and have no trailing newline.
			File.WriteAllText(p, string.Join("\n", lines));
			return p;
		}

		static List<string> Run(Script scr)
		{
			var res = new List<string>();
			// Output goes into the list instead of to the console.
			scr.otp = res.Add;
			scr.Execute();
			return res;
		}

		List<string> Run(params string[] lines)
		{
			// The one-argument tests always write main.txt, replacing any earlier one.
			return Run(new Script(Write("main.txt", lines)));
		}

		#region Jobs

		[Fact]
		public void OutputAndRandom()
		{
			// r*0 removes the random part, and 2-1/2 is 1.5, which times -2 gives -3. The line
			// therefore checks precedence, unary minus after *, and string joining with +.
			var res = Run("Random r", "Output r", "Output \"hi there\"", "Output (\"n=\"+(r*0+2-1/2)*-2)");
			double r = double.Parse(res[0], CultureInfo.InvariantCulture);
			Assert.True(r >= 0 && r < 1);
			Assert.Equal(new[] { "hi there", "n=-3" }, res.GetRange(1, 2));
		}

		[Fact]
		public void JumpSkipsToLabel()
		{
			// The jump passes over the whole "#a" block, so only "b" is printed.
			Assert.Equal(new[] { "b" }, Run("Jump \"#b\"", "#a", "Output \"a\"", "#b", "Output \"b\""));
		}

		[Theory]
		[InlineData("10 > 2", "yes")]
		[InlineData("2 < 1", "no")]
		[InlineData("\"2\" > \"10\"", "yes")]
		[InlineData("\"a\" = \"b\"", "no")]
		public void JumpIfComparesNumbersAndStrings(string cond, string expected)
		{
			// The "Return" stops the run before the "#no" block. The third case expects "yes", so
			// quoted operands compare as text, where "2" sorts after "10".
			Assert.Equal(new[] { expected }, Run("JumpIf " + cond + " \"#yes\" \"#no\"", "#yes", "Output \"yes\"", "Return", "#no", "Output \"no\""));
		}

		[Fact]
		public void CallReturnsAfterReturnAndAtBlockEnd()
		{
			// "skipped" follows a Return and never runs. "#g" reaches the end of the file without
			// a Return, yet control still comes back to print "back2".
			var res = Run("Call \"#f\"", "Output \"back1\"", "Call \"#g\"", "Output \"back2\"", "Return",
				"#f", "Output \"f\"", "Return", "Output \"skipped\"", "#g", "Output \"g\"");
			Assert.Equal(new[] { "f", "back1", "g", "back2" }, res);
		}

		[Fact]
		public void CallIfCallsTheChosenBlock()
		{
			var res = Run("CallIf 1 < 2 \"#t\" \"#f\"", "Output \"back\"", "Return", "#t", "Output \"t\"", "Return", "#f", "Output \"f\"");
			Assert.Equal(new[] { "t", "back" }, res);
		}

		[Fact]
		public void SleepWaits()
		{
			var sw = Stopwatch.StartNew();
			Assert.Equal(new[] { "woke" }, Run("Sleep 60", "Output \"woke\""));
			// The check allows a 10 ms margin under the requested 60 ms.
			Assert.True(sw.ElapsedMilliseconds >= 50);
		}

		[Fact]
		public void FileRefCallsLabelInOtherFile()
		{
			Write("sub/lib.txt", "#f", "Output \"lib\"", "Call \"#g\"", "Return", "#g", "Output \"g\"");
			// The FRef directive loads lib.txt, so "sub/lib.txt#f" exists, and the "#g" inside lib
			// resolves against lib's own file.
			Assert.Equal(new[] { "lib", "g", "back" }, Run("!FRef=sub/lib.txt", "Call \"sub/lib.txt#f\"", "Output \"back\""));
			var scr = new Script(Write("main.txt", "Call \"sub/lib.txt#f\"", "Output \"back\""));
			var lfr = new LoadFileRef { scr = scr, LoadedFiles = new HashSet<string>() };
			// The same file is loaded again under a path spelled with "..", and the run must still
			// give the same three lines.
			lfr.Load(null, Path.Combine(dir, "sub", "lib.txt"));
			lfr.Load(null, Path.Combine(dir, "sub", "..", "sub", "lib.txt"));
			Assert.Equal(new[] { "lib", "g", "back" }, Run(scr));
		}

		[Fact]
		public void MousePosThenGetMousePos()
		{
			// MousePos truncates 45.7 to 45, and GetMousePos reads back the position it set.
			Assert.Equal(new[] { "120 45" }, Run("MousePos 120 45.7", "GetMousePos x y", "Output (x+\" \"+y)"));
		}

		[Fact]
		public void GetKeyAndGetKeyTriggerReadKeyStates()
		{
			// Key 65 is set as down and key 20 as toggled, so GetKey reports 65 as 1 and 66 as 0,
			// and GetKeyTrigger reports 20 as 1 and 65 as 0.
			Environment.SetEnvironmentVariable("USER32_KEYS_DOWN", "65,20");
			Environment.SetEnvironmentVariable("USER32_KEYS_TOGGLED", "20");
			var res = Run("GetKey 65 a", "GetKey 66 b", "GetKeyTrigger 20 c", "GetKeyTrigger 65 d", "Output (a+\" \"+b+\" \"+c+\" \"+d)");
			Assert.Equal(new[] { "1 0 1 0" }, res);
		}

		[Fact]
		public void SuspStopsUntilResumed()
		{
			var scr = new Script(Write("main.txt", "Output \"a\"", "Susp", "Output \"b\""));
			var res = new List<string>();
			var called = new ManualResetEvent(false);
			scr.otp = res.Add;
			scr.susp_called = () => called.Set();
			var t = new Thread(scr.Execute);
			t.Start();
			Assert.True(called.WaitOne(5000));
			while ((t.ThreadState & System.Threading.ThreadState.Suspended) == 0) Thread.Sleep(1);
			Assert.Equal(new[] { "a" }, res);
#pragma warning disable 618
			t.Resume();
#pragma warning restore 618
			Assert.True(t.Join(5000));
			Assert.Equal(new[] { "a", "b" }, res);
		}

		[Fact]
		public void RunnerResumesOnEnterAndHaltEndsProcess()
		{
			// The test runs Run.exe under mono from the test's output directory. Halt ends the
			// process with exit code 0, so "c" is never printed.
			var psi = new ProcessStartInfo("mono", "Run.exe \"" + Write("main.txt", "Output \"a\"", "Susp", "Output \"b\"", "Halt", "Output \"c\"") + "\"")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
			};
			using (var p = Process.Start(psi))
			{
				// The Enter is written up front so that the runner's ReadLine after the suspension
				// finds it.
				p.StandardInput.WriteLine();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.Equal("a\nSuspended: press Enter to resume\nb\n", output.Replace("\r", ""));
				Assert.Equal(0, p.ExitCode);
			}
		}

		[Fact]
		public void PrecompiledScriptRunsLikeText()
		{
			Write("lib.txt", "#f", "Output \"lib\"", "Return");
			string main = Write("main.txt", "!FRef=lib.txt", "Output \"start\"", "#loop", "Random r", "Sleep 1",
				"JumpIf r < 1 \"#next\" \"#loop\"", "#next", "Call \"lib.txt#f\"", "CallIf \"a\" = \"a\" \"#g\" \"#loop\"",
				"Jump \"#end\"", "#g", "Output (\"g\"+1)", "Return", "#end", "Output \"end\"");
			var scr = new Script(main);
			var expected = Run(scr);
			string pc = Path.Combine(dir, "main.pc");
			scr.Save(pc);
			// Deleting main.txt and changing lib.txt show that the .pc file carries every block,
			// including the referenced file's, and does not read the sources again.
			File.Delete(main);
			File.WriteAllText(Path.Combine(dir, "lib.txt"), "#f\nOutput \"changed\"");
			// Random r is below 1, so the "#loop" block runs once. CallIf takes "#g", which prints
			// "g1" because + joins "g" and 1 as text.
			Assert.Equal(new[] { "start", "lib", "g1", "end" }, expected);
			Assert.Equal(expected, Run(new Script(pc)));
		}

		#endregion

		#region Errors

		[Theory]
		[InlineData(typeof(InsufficientOperParamCount), "Jump")]
		[InlineData(typeof(InvalidCompNameException), "JumpIf 1 <= 2 \"#a\" \"#a\"")]
		[InlineData(typeof(InvalidLabelCharactersException), "#a%b")]
		[InlineData(typeof(RefFileNotFound), "!FRef=nope.txt")]
		[InlineData(typeof(KeyNotFoundException), "Jump \"#nope\"")]
		[InlineData(typeof(InvalidSleepLengthException), "Sleep -5")]
		[InlineData(typeof(CannotConvertToIntException), "MousePos 1/0 0")]
		[InlineData(typeof(InvalidKeyCodeException), "GetKey 0 k")]
		[InlineData(typeof(InvalidKeyCodeException), "GetKeyTrigger 255 k")]
		[InlineData(typeof(FormatException), "Output (1+")]
		public void ScriptErrorsThrow(Type expected, string line)
		{
			// Load and execution both happen inside the lambda, so an error raised at either stage
			// counts.
			Assert.Throws(expected, () => Run(line));
		}

		[Theory]
		[InlineData(typeof(InvalidDataException), 9, 0, -1)]
		[InlineData(typeof(InvalidDataException), 5, 7, -1)]
		[InlineData(typeof(InvalidStmBlIdException), 5, 1, 3)]
		public void CorruptPrecompiledFileThrows(Type expected, byte group, byte code, int next)
		{
			string pc = Path.Combine(dir, "bad.pc");
			// Writes a minimal precompiled file by hand, ending with one statement's group byte,
			// code byte and a following int.
			using (var bw = new BinaryWriter(File.Create(pc)))
			{
				bw.Write(Encoding.ASCII.GetBytes("!PreComp="));
				bw.Write(1);
				bw.Write("");
				bw.Write("#");
				bw.Write(1);
				// Group 9 is unknown, and code 7 is unknown in group 5. Group 5 code 1 is Return,
				// a valid statement, so in that case the trailing 3 fails as a block index beyond
				// the single block.
				bw.Write(group);
				bw.Write(code);
				bw.Write(next);
			}
			Assert.Throws(expected, () => new Script(pc));
		}

		#endregion
	}
}
