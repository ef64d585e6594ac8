/*
 * Supplies per-character color attributes for editor lines. If the scanner is a ScannerImpl whose
 * tokenizer implements IUniversalTokenizerEx, lines are tokenized here and the attribute array is
 * filled directly. Otherwise the base Colorizer does the work under a lock it shares with
 * GetColorInfo. Closing runs the owner's callback, disposes the scanner, then drops the buffer.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using System.Runtime.InteropServices;
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.LanguageServices
{
	class ColorizerImpl : Colorizer
	{
		readonly object _ColorizeSync = new object();
		internal IVsTextLines Buffer;
		private readonly ColorizerClosedHandler _CloseHandler;
		internal ISourceFileBackend _SourceBackend;

		public delegate void ColorizerClosedHandler(ColorizerImpl colorizer);


		public ColorizerImpl(LanguageServiceImpl svc, IVsTextLines buffer, IScanner scanner, ColorizerClosedHandler closeHandler, ISourceFileBackend sourceBackend)
			: base(svc, buffer, scanner)
		{
			Buffer = buffer;
			_CloseHandler = closeHandler;
			_SourceBackend = sourceBackend;
		}

		public override int ColorizeLine(int line, int length, IntPtr ptr, int state, uint[] attrs)
		{
			if (Scanner is ScannerImpl && ((ScannerImpl) Scanner).Tokenizer is IUniversalTokenizerEx)
			{
				int idx = 0;
				try
				{
					string str = Marshal.PtrToStringUni(ptr, length);
					foreach (var tok in ((IUniversalTokenizerEx)((ScannerImpl) Scanner).Tokenizer).TokenizeLineEx(Buffer, line, str, ref state, _SourceBackend))
					{
						if (attrs != null)
						{
							// Characters before a token get 0, and the token span includes
							// EndIndex. For example, a token 2..4 with idx at 0 writes 0 to
							// attrs[0..1] and Color to attrs[2..4], leaving idx at 5.
							while (idx < tok.StartIndex)
								attrs[idx++] = 0;

							while (idx <= tok.EndIndex)
								attrs[idx++] = tok.Color;
						}
					}
				}
				catch
				{
				}

				// Whether tokenizing finished or threw, the rest of the line is cleared to 0, up
				// to the shorter of length and attrs.
				if (attrs != null)
					for (; idx < Math.Min(length, attrs.Length); idx++)
						attrs[idx] = 0;

				// The state updated by the tokenizer through ref is returned so the next line
				// starts from it.
				return state;
			}
			else
				lock (_ColorizeSync)
				{
					return base.ColorizeLine(line, length, ptr, state, attrs);
				}
		}

		public override int GetColorInfo(string line, int length, int state)
		{
			lock (_ColorizeSync)
			{
				return base.GetColorInfo(line, length, state);
			}
		}

		public override void CloseColorizer()
		{
			if(_CloseHandler != null)
				_CloseHandler(this);

			if (Scanner is ScannerImpl)
				((ScannerImpl)Scanner).Dispose();

			Buffer = null;
			base.CloseColorizer();
		}
	}
}
