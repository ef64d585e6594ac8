/*
 * Tracks the language service state for one text buffer: a backend created by the inner service
 * for the buffer's file path, a lazily built colorizer with its scanner, and the latest source
 * object. The colorizer must exist before a source is made, because the source is built around it.
 * When the colorizer has closed and the tracked source has been disposed, whichever happens second
 * calls the close handler. Immediate-window typing and proximity-expression queries go through the
 * current source and backend, doing nothing or returning null when either is missing.
 */
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Text;
using System.Windows.Controls;
using System.Security.Permissions;
using PFUtils = Microsoft.VisualStudio.Package.FilePathUtilities;
using WrapperConverters = Dravidor.LanguageServices.WrapperConverters;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ShellConstants = Microsoft.VisualStudio.Shell.Interop.Constants;
using ErrorHandler = Microsoft.VisualStudio.ErrorHandler;

namespace Dravidor.LanguageServices
{
	class SourceFile : IDisposable
	{
		private readonly IVsTextLines _TextBuffer;
		private readonly LanguageServiceImpl _Service;
		private readonly ILanguageService _InnerService;
		private ColorizerImpl _Colorizer;
		private SourceImpl _Source;
		private ISourceFileBackend _Backend;
		public IVsTextLines TextBuffer { get { return _TextBuffer; } }
		private readonly SourceFileClosedHandler _CloseHandler;
		public delegate void SourceFileClosedHandler(SourceFile file);

		public SourceFile(IVsTextLines textBuffer, LanguageServiceImpl service, ILanguageService innerService, SourceFileClosedHandler closeHandler)
		{
			_TextBuffer = textBuffer;
			_Service = service;
			_InnerService = innerService;
			_CloseHandler = closeHandler;
			// The first backend comes from the buffer's own file path; RecreateBackend replaces it
			// for another path.
			_Backend = innerService.CreateSourceFileExtension(PFUtils.GetFilePath(textBuffer));
		}

		/// <summary>
		/// Disposes the current backend before creating one for the new path, and hands the new
		/// one to the scanner and colorizer built earlier.
		/// </summary>
		public void RecreateBackend(string newFilePath)
		{
			if(_Backend != null)
				_Backend.Dispose();
			_Backend = _InnerService.CreateSourceFileExtension(newFilePath);
			if (_Colorizer != null)
			{
				// The colorizer and its scanner each keep their own backend reference, so both are
				// updated; the cast holds because ProvideColorizer always builds the colorizer
				// around a ScannerImpl.
				_Colorizer._SourceBackend = _Backend;
				((ScannerImpl)_Colorizer.Scanner)._Backend = _Backend;
			}
		}

		//Provides a colorizer.
		public ColorizerImpl ProvideColorizer()
		{
			// The cached colorizer is reused until _Colorizer_Closed clears it, after which the
			// next call builds a fresh scanner and colorizer.
			var res = _Colorizer;
			if (res != null)
				return res;

			var scanner = new ScannerImpl(_TextBuffer, _InnerService.GetTokenizer(), _Backend);
            res = new ColorizerImpl(_Service, _TextBuffer, scanner, _Colorizer_Closed, _Backend);
			_Colorizer = res;
			return res;
		}

		//Creates an instance of (caching) LanguageSource for the colorizer and the given innerService
		public SourceImpl CreateSource()
		{
			// SourceImpl takes the colorizer as an argument, so one is built first if none exists.
			if (_Colorizer == null)
				ProvideColorizer();

			var commenter = _InnerService.Commenter;
			CommentInfo commentInfo = new CommentInfo()
			{ 
				BlockEnd = commenter.BlockEnd,
				BlockStart = commenter.BlockStart,
				LineStart = commenter.LineStart,
				UseLineComments = commenter.UseLineComments
			};

			// Each call replaces the tracked source. An earlier source's Disposed event still
			// reaches source_Disposed, which ignores it.
			var res =  new SourceImpl(_Service, _TextBuffer, _Colorizer, commentInfo, this);
			_Source = res;
			res.Disposed += new EventHandler(source_Disposed);
			return res;
		}

        void source_Disposed(object sender, EventArgs e)
        {
            if (sender != _Source)
                return;
            _Source = null;
            // The close handler runs only once both parts are gone; if the colorizer is still
            // open, _Colorizer_Closed fires it later instead.
            if (_Colorizer == null && _CloseHandler != null)
                _CloseHandler(this);
        }

        void _Colorizer_Closed(ColorizerImpl colorizer)
        {
            _Colorizer = null;
            if (_Source == null && _CloseHandler != null)
                _CloseHandler(this);
        }



        #region IDisposable Members

        public void Dispose()
        {
            // Dispose releases the colorizer and backend but neither clears _Source nor calls the
            // close handler.
            if(_Colorizer != null)
            {
                _Colorizer.Dispose();
                _Colorizer = null;
            }
            if(_Backend != null)
            {
                _Backend.Dispose();
                _Backend = null;
            }
        }

		#endregion

		public ISourceFileBackend Backend { get { return _Backend;} }

		public void Reparse()
        {
            SourceImpl impl = _Source;
            if(impl != null)
                impl.BeginParse();
        }

        public void OnCharacterTypedInImmediateWindow(ImmediateCompletionFilter.CompletionContext ctx, TokenTriggersWrapper forcedTriggers = TokenTriggersWrapper.None)
        {
            // Fields are read once into locals so the null check and every later use see the same
            // objects.
            SourceImpl source = _Source;
            ISourceFileBackend backend = _Backend;
            if (source == null || backend == null)
                return;
            int line, col;
            ErrorHandler.ThrowOnFailure(ctx.View.GetCaretPos(out line, out col));
            IVsTextLines buffer;
            ErrorHandler.ThrowOnFailure(ctx.View.GetBuffer(out buffer));
            string lineText;
            // Only the text from column 0 up to the caret is read, so the backend sees what lies
            // left of it; with "obj.Foo" and the caret at column 4 it gets "obj.", and trailing
            // NUL characters are trimmed.
            ErrorHandler.ThrowOnFailure(buffer.GetLineText(line, 0, line, col, out lineText));
            if (lineText != null)
                lineText = lineText.TrimEnd(new[] { '\0' });
            var token = backend.GetLastImmediateWindowToken(buffer, lineText);
            // Forced triggers are merged in, and MemberSelect is tested first, so a token carrying
            // both triggers opens the member list rather than a method tip.
            token.Trigger |= forcedTriggers;
            if ((token.Trigger & TokenTriggersWrapper.MemberSelect) != 0)
            {
                _Service.SetImmediateViewContext(ctx.View, ctx);
                source.Completion(ctx.View, WrapperConverters.Convert(token), ParseReason.DisplayMemberList);
            }
            else if ((token.Trigger & TokenTriggersWrapper.MethodTip) != 0)
            {
                _Service.SetImmediateViewContext(ctx.View, ctx);
                source.MethodTip(ctx.View, line, col, WrapperConverters.Convert(token));
            }
        }

		public string[] GetProximityExpressions(IVsTextLines buffer, int line, int col, int cLines)
		{
			var source = _Source;
			var backend = _Backend;
			if (source == null || backend == null)
				return null;
			// Any exception from the backend becomes null, the same result as when no source or
			// backend exists.
			try
			{
				return backend.GetProximityExpressions(buffer, source, line, col, cLines);
			}
			catch
			{
				return null;
			}
		}


		public ErrorRecord[] LastKnownErrors;
	}
}
