using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
	#region Script

	public class StmBlock
	{
		public List<StmBase> stms = new List<StmBase>();
		public List<string> nvn = new List<string>(), svn = new List<string>();
		/// <summary>
		/// The fall-through successor; null ends the block's run and returns to the caller.
		/// </summary>
		public StmBlock next;
		public string fname;
		public Script scr;
		public Action<ExecutingContext> Execute;

		public StmBlock(Script scr)
		{
			this.scr = scr;
		}

		public void Seal()
		{
			Execute = (Action<ExecutingContext>)Delegate.Combine(stms.Select(a => a.GetCalc()).ToArray());
		}
	}

	public class ExecutingContext
	{
		public Script scr;
		public StmBlock curr, next;
		public Dictionary<string, double> nvs = new Dictionary<string, double>();
		public Dictionary<string, string> svs = new Dictionary<string, string>();
		public Stack<StmBlock> ret_stack = new Stack<StmBlock>();

		public ExecutingContext(Script scr)
		{
			this.scr = scr;
		}

		public void Push(StmBlock sb)
		{
			ret_stack.Push(sb);
		}

		public void SetVar(string name, double val)
		{
			nvs[name] = val;
		}
	}

	public class Script
	{
		public string main_file_name;
		/// <summary>
		/// Blocks keyed by file path + "#" + label; a file's first block is keyed by path + "#".
		/// </summary>
		public Dictionary<string, StmBlock> sbs = new Dictionary<string, StmBlock>();
		public Action<string> otp;
		public Action susp_called;
		LoadFileRef lfr;

		public Script(string fname)
		{
			main_file_name = new FileInfo(fname).FullName;
			lfr = new LoadFileRef { scr = this, LoadedFiles = new HashSet<string>() };
			lfr.Load(null, main_file_name);
			// Referenced files may reference others, so the blocks that came are scanned until
			// no new block comes.
			for (int done = 0; done < sbs.Count;)
			{
				var bls = sbs.Values.ToArray();
				for (; done < bls.Length; done++)
					foreach (var stm in bls[done].stms.OfType<IFileRefStm>())
						foreach (var r in stm.GetRefs())
							lfr.Load(bls[done], PathFrom(bls[done].fname, (string)r.Calc(null, null)));
			}
		}

		/// <summary>
		/// The full path of rel, taken relative to the directory of the file fname.
		/// </summary>
		internal static string PathFrom(string fname, string rel)
		{
			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fname), rel));
		}

		/// <summary>
		/// Runs the script from the main file's first block on the calling thread.
		/// </summary>
		public void Execute()
		{
			ExecutingContext ec = new ExecutingContext(this);
			ec.curr = sbs[main_file_name + "#"];
			while (ec.curr != null)
			{
				ec.next = ec.curr.next;
				if (ec.curr.Execute != null) ec.curr.Execute(ec);
				if (ec.next == null && ec.ret_stack.Count > 0) ec.next = ec.ret_stack.Pop();
				ec.curr = ec.next;
			}
		}

		/// <summary>
		/// Writes the precompiled form: the marker, every block's file and label, then every
		/// block's statements and the index of its next block.
		/// </summary>
		public void Save(string fname)
		{
			var bls = sbs.Values.ToList();
			var dir = new Uri(Path.GetDirectoryName(main_file_name) + Path.DirectorySeparatorChar);
			using (var bw = new BinaryWriter(File.Create(fname)))
			{
				bw.Write(Encoding.ASCII.GetBytes("!PreComp="));
				bw.Write(bls.Count);
				foreach (var kv in sbs)
				{
					bw.Write(kv.Value.fname == main_file_name ? "" : Uri.UnescapeDataString(dir.MakeRelativeUri(new Uri(kv.Value.fname)).ToString()));
					bw.Write(kv.Key.Substring(kv.Value.fname.Length));
				}
				foreach (var sb in bls)
				{
					bw.Write(sb.stms.Count);
					foreach (var stm in sb.stms) stm.Save(bw);
					bw.Write(bls.IndexOf(sb.next));
				}
			}
		}

		/// <summary>
		/// Reads what Save writes after the marker; the main file's blocks are keyed under fn.
		/// </summary>
		public void Load(string fn, BinaryReader br)
		{
			var bls = new StmBlock[br.ReadInt32()];
			for (int i = 0; i < bls.Length; i++)
			{
				string file = br.ReadString();
				bls[i] = new StmBlock(this);
				bls[i].fname = file == "" ? fn : PathFrom(fn, file);
				lfr.LoadedFiles.Add(bls[i].fname);
				sbs.Add(bls[i].fname + br.ReadString(), bls[i]);
			}
			foreach (var sb in bls)
			{
				int cnt = br.ReadInt32();
				for (int i = 0; i < cnt; i++)
				{
					var stm = StmBase.Load(br, bls);
					stm.bl = sb;
					stm.scr = this;
					sb.stms.Add(stm);
				}
				int nx = br.ReadInt32();
				if (nx != -1)
				{
					if (nx < 0 || nx >= bls.Length) throw new InvalidStmBlIdException(nx, bls.Length);
					sb.next = bls[nx];
				}
				sb.Seal();
			}
			foreach (var sb in bls)
				foreach (var stm in sb.stms.OfType<OperStmBase>())
					stm.FixPreLoadedStmBlockRefs(bls);
		}
	}

	#endregion
}
