/*
 * Adapters between this extension's own method and token types and the Visual Studio managed
 * package framework. MethodsImpl answers signature-help queries from an array of UniversalMethod.
 * ScannerImpl feeds colorization one token at a time. SetSource is called with a line first. The
 * next scan call tokenizes that line and caches an enumerator. Each following call returns the
 * next token until the line runs out. SetSource and Dispose both release the cached sequence and
 * its enumerator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.LanguageServices
{
	class MethodsImpl : Methods
	{
		UniversalMethod[] _Methods;

		public readonly int CurrentArg;
		public readonly ParseResult.BasicCallInfo CallInfo;

		public MethodsImpl(UniversalMethod[] methods, int currentArg, ParseResult.BasicCallInfo callInfo)
		{
			CurrentArg = currentArg;
			CallInfo = callInfo;
			// A null array becomes empty, so GetCount returns 0 instead of throwing.
			if (methods == null)
				_Methods = new UniversalMethod[0];
			else
				_Methods = methods;
		}

		/// <summary>
		/// A bracket char of 0 means none was recorded, so the base class bracket is used.
		/// Otherwise the char, for example '&lt;', becomes the one-character string "&lt;".
		/// </summary>
		public override string OpenBracket { get { return CallInfo.OpeningBracketType == 0 ? base.OpenBracket : new string(CallInfo.OpeningBracketType, 1); } }
		public override string CloseBracket { get { return CallInfo.ClosingBracketType == 0 ? base.CloseBracket : new string(CallInfo.ClosingBracketType, 1); } }

		public override int GetCount() { return _Methods.Length; }
		public override string GetName(int index) { return _Methods[index].Name; }
		public override string GetDescription(int index) { return _Methods[index].Description; }
		public override string GetType(int index) { return _Methods[index].Type; }

		public override void GetParameterInfo(int index, int paramIndex, out string name, out string display, out string description)
		{
			// paramIndex is meant to stay below GetParameterCount(index), which reports 0 when
			// Parameters is null.
			var p = _Methods[index].Parameters[paramIndex];
			name = p.Name;
			display = p.Display;
			description = p.Description;
		}

		public override int GetParameterCount(int index)
		{
			if (_Methods[index].Parameters != null)
				return _Methods[index].Parameters.Length;
			return 0;
		}
	}

	class ScannerImpl : IScanner, IDisposable
	{
		public readonly IUniversalTokenizer Tokenizer;
		internal readonly IVsTextLines Buffer;

		/// <summary>
		/// Line text set by SetSource. It is tokenized only when the next scan call finds no cached
		/// tokens.
		/// </summary>
		protected string _CurrentSourceLine;
		protected int _InitialLineOffset;

		IEnumerable<UniversalTokenInfo> _Tokens;
		IEnumerator<UniversalTokenInfo> _TokenIterator;
		internal ISourceFileBackend _Backend;

		public ScannerImpl(IVsTextLines buffer, IUniversalTokenizer tokenizer, ISourceFileBackend backend)
		{
			_Backend = backend;
			Buffer = buffer;
			Tokenizer = tokenizer;
		}

		public bool ScanTokenAndProvideInfoAboutIt(Microsoft.VisualStudio.Package.TokenInfo tokenInfo, ref int state)
		{
			if (tokenInfo == null)
				return false;

			// Tokenizing happens once per line, on the first call after SetSource. Only that call
			// passes state by ref to the tokenizer, so later calls on the same line leave state
			// untouched.
			if (_Tokens == null || _TokenIterator == null)
			{
				if (Tokenizer == null)
					return false;
				_Tokens = Tokenizer.TokenizeLine(Buffer, _CurrentSourceLine, ref state, _Backend);
				if (_Tokens == null)
					return false;
				_TokenIterator = _Tokens.GetEnumerator();
			}

			// Each call advances one token and returns false once the line's tokens are exhausted.
			if (_TokenIterator == null || !_TokenIterator.MoveNext())
				return false;

			// Fills the caller-supplied tokenInfo instead of allocating a new one.
			WrapperConverters.Convert(_TokenIterator.Current, tokenInfo);
			return true;
		}

		public void SetSource(string source, int offset)
		{
			_CurrentSourceLine = source;
			_InitialLineOffset = offset;
			// Both the enumerator and the sequence, if disposable, are released before being
			// nulled. The next scan therefore tokenizes the new line rather than continuing the
			// old one.
			if(_TokenIterator != null)
				_TokenIterator.Dispose();
			_TokenIterator = null;
			if (_Tokens is IDisposable)
				(_Tokens as IDisposable).Dispose();
			_Tokens = null;
		}

		/// <summary>
		/// Same cleanup as SetSource but keeps the line text. Calling it twice does nothing extra,
		/// because the fields are already null.
		/// </summary>
		public void Dispose()
		{
			if (_TokenIterator != null)
				_TokenIterator.Dispose();
			_TokenIterator = null;

			if (_Tokens is IDisposable)
				(_Tokens as IDisposable).Dispose();
			_Tokens = null;
		}
	}
}
