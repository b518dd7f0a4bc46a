/*
 * Turns one script file into statement blocks stored in the owning Script's sbs table, keyed by
 * full path plus label. A file that starts with the precompiled marker goes whole to Script.Load.
 * Otherwise each non-empty line becomes a statement, and labels, calls and jumps cut the lines
 * into blocks. Both scr and LoadedFiles must be set before Load runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using ExprParser;

using PABCSystem;

using StmParser;

using Action = System.Action;

#region Script

namespace StmParser
{
	public class LoadFileRef
	{
		public Script scr;
		public HashSet<string> LoadedFiles;

		public LoadFileRef()
		{

		}

		/// <summary>
		/// Each file loads at most once per LoadedFiles set, however its path is written, which also
		/// stops mutual references from recursing forever.
		/// </summary>
		public void Load(StmBlock tl, string fl)
		{
			FileInfo ff = new FileInfo(fl);
			if (!LoadedFiles.Add(ff.FullName)) return;
			if (!ff.Exists) throw new RefFileNotFound(tl, ff.FullName);
			var fn = ff.FullName;
			FileStream fs = ff.OpenRead();
			StreamReader sr = new StreamReader(fs);
			string precomp_header = "!PreComp=";
			char[] header = new char[precomp_header.Length];
			sr.ReadBlock(header, 0, header.Length);
			if (new string(header) == precomp_header)
			{
				// The reader may have buffered past the nine marker bytes, so the stream is set
				// back to just after them.
				fs.Position = header.Length;
				using (BinaryReader br = new BinaryReader(fs))
					scr.Load(fn, br);
			}
			else
			{
				fs.Position = 0;
				sr = new StreamReader(fs);
				string text = sr.ReadToEnd();
				string[] ln = text.Replace("\r", "").Split(new char[] { '\n' });
				sr.Close();
				StmBlock pred_bl = new StmBlock(scr);
				string fnm = fn + "#";
				int call_counter = 0;
				bool add_last_to_sbs = false;
				foreach (string line in ln)
				{
					if (line == "") continue;
					string opname = StrUtils.SmartSplit(line, ' ', 2)[0];
					if (opname.StartsWith("#"))
					{
						// '%' is kept out of labels because call continuation blocks use keys of
						// the form path + "#%" + counter.
						if (opname.Contains("%")) throw new InvalidLabelCharactersException(pred_bl, opname, '%');
						scr.sbs.Add(fnm, pred_bl); pred_bl.fname = fn;
						// After a jump the finished block has no fall-through, so the new block is
						// not linked as its next.
						if (add_last_to_sbs)
						{
							pred_bl.Seal();
							pred_bl = new StmBlock(scr);
							add_last_to_sbs = false;
						}
						else
						{
							pred_bl.next = new StmBlock(scr);
							pred_bl.Seal();
							pred_bl = pred_bl.next;
						}
						fnm = fn + opname;
					}
					else if (opname != "" && !add_last_to_sbs)
					{
						var cop = StmBase.FromString(pred_bl, opname, StrUtils.SmartSplit(line, ' ', -1));
						pred_bl.stms.Add(cop);
						if (cop is ICallOper)
						{
							// A call closes its block. The fresh block, keyed path#%0, path#%1 and
							// so on, is where the call resumes, and it is not linked as next.
							scr.sbs.Add(fnm, pred_bl); pred_bl.fname = fn; pred_bl.Seal();
							pred_bl = new StmBlock(scr);
							((ICallOper)cop).JumpBl = pred_bl;
							fnm = fn + "#%" + call_counter;
							call_counter++;
						}
						else if (cop is IJumpOper)
							add_last_to_sbs = true;
					}
				}
				pred_bl.fname = fn;
				pred_bl.Seal();
				scr.sbs.Add(fnm, pred_bl);
			}
		}
	}
}

#endregion
