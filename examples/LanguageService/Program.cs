using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dravidor.LanguageServices;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace LanguageServiceExample
{
	/// <summary>
	/// Does the engine's and Visual Studio's part: creates the language service for a C file through
	/// the factory, prints each line's colours and the brace pairs a brace-matching parse hands the
	/// editor's sink.
	/// </summary>
	static class Program
	{
		class BraceSink : AuthoringSink
		{
			public readonly List<TextSpan[]> Pairs = new List<TextSpan[]>();

			public BraceSink() : base(ParseReason.MatchBraces, 0, 0, 100)
			{
			}

			public override void MatchMultiple(TextSpan[] spans, int priority)
			{
				Pairs.Add(spans);
				base.MatchMultiple(spans, priority);
			}
		}

		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: LanguageServiceExample <file.c>");
				return 1;
			}
			var path = Path.GetFullPath(args[0]);
			var text = File.ReadAllText(path);

			// Mode 2 (conditional) uses the site's own Package; the default mode sites a new one,
			// which needs Visual Studio.
			using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings"))
				key.SetValue("PackageSiteWorkaroundMode", 2);
			var engine = new EngineStandIn.CLanguage();
			var service = (LanguageService)new LanguageServiceFactory().CreateVsLanguageService(new VisualStudioStandIn.Site(), engine, Guid.Empty);

			var buffer = new VisualStudioStandIn.TextBuffer(text, path);
			var colorizer = service.GetColorizer(buffer.AsVs());
			var names = new[] { "text" }.Concat(engine.ColorableItems.Select(i => i.DisplayName.ToLower())).ToArray();
			int state = 0;
			for (int l = 0; l < buffer.Lines.Count; l++)
			{
				var line = buffer.Lines[l];
				var attrs = new uint[line.Length + 1];
				var ptr = Marshal.StringToHGlobalUni(line);
				state = colorizer.ColorizeLine(l, line.Length, ptr, state, attrs);
				Marshal.FreeHGlobal(ptr);
				var runs = new List<string>();
				for (int i = 0; i < line.Length; )
				{
					int start = i;
					while (i < line.Length && attrs[i] == attrs[start])
						i++;
					if ((attrs[start] & 0xFF) != 0)
						runs.Add(string.Format("{0}-{1} {2}", start, i - 1, names[attrs[start] & 0xFF]));
				}
				Console.WriteLine("{0,3}: {1}", l + 1, string.Join(", ", runs));
			}

			var sink = new BraceSink();
			service.ParseSource(new ParseRequest(0, 0, new TokenInfo(), text, path, ParseReason.MatchBraces, new VisualStudioStandIn.TextView(buffer).AsVs(), sink, true));
			foreach (var pair in sink.Pairs)
				Console.WriteLine("braces: {0}", string.Join(" and ", pair.Select(s => string.Format("{0}:{1}", s.iStartLine + 1, s.iStartIndex + 1))));
			return 0;
		}
	}
}
