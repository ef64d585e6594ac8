/*
 * Shows a command's progress in the graph pane's embedded progress indicator. ReportProgress may
 * run on any thread and posts each update through the stored SynchronizationContext. The posted
 * handler sets up the indicator on the first report, then updates its mode, percentage and
 * sub-status. Pressing stop aborts the command, and Complete finishes and releases the indicator;
 * reports posted after that are ignored.
 */
using System.Threading;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Progression;

namespace Dravidor.LanguageServices
{
	class ProgressReporter : ICodeMapProgress
	{
		readonly IGraphDocumentWindowPane Pane;
		ProgressTask _CurrentTask;
		bool _Completed;
		readonly SynchronizationContext _SyncContext;
        ICodeMapCommand _Command;
        string _OpName;

        public ProgressReporter(IGraphDocumentWindowPane pane, SynchronizationContext ctx, ICodeMapCommand cmd)
		{
			Pane = pane;
			_SyncContext = ctx;
            _Command = cmd;
            _OpName = cmd.ProgressOpName;
		}

        internal void Complete()
        {
            _Completed = true;
            if (Pane.EmbeddedProgressIndicator.Initialized)
            {
                Pane.EmbeddedProgressIndicator.CompleteTask("");
                Pane.EmbeddedProgressIndicator.Uninitialize();
            }
        }

        void OnStop(IProgressUIController controller)
        {
            _Command.Abort();
        }

		private void ReportProgressFromGUIThread(string text, double progress)
		{
			// A report processed after Complete comes too late and leaves the indicator alone.
			if (_Completed)
				return;

			// A value from 0 to 1 counts as known progress and goes into step 0's percentage. Any
			// other value, such as -1, makes the bar indeterminate and leaves the percentage as it
			// was.
			bool isKnownProgress = progress >= 0 && progress <= 1;

			if (_CurrentTask == null)
			{
				_CurrentTask = new ProgressTask(_OpName,
					new[] { _Command.ProgressOpName },
					OnStop);
				
				// An indicator still initialized by another task is marked failed and released
				// before this one takes it over.
				if (Pane.EmbeddedProgressIndicator.Initialized)
				{
					Pane.EmbeddedProgressIndicator.SetStepResult(0, StepResult.Failed);
					Pane.EmbeddedProgressIndicator.CompleteTask("");
					Pane.EmbeddedProgressIndicator.Uninitialize();
				}

				Pane.EmbeddedProgressIndicator.Initialize(ProgressControlFormFactor.Narrow, isKnownProgress, _CurrentTask);
				Pane.EmbeddedProgressIndicator.SetPercentageBlocks(new double[] { 1.0 });
				Pane.EmbeddedProgressIndicator.SetStepResult(0, StepResult.InProgress);
				Pane.EmbeddedProgressIndicator.CurrentStep = 0;
			}

			Pane.EmbeddedProgressIndicator.IsIndeterminate = !isKnownProgress;

			if (isKnownProgress)
			{
				Pane.EmbeddedProgressIndicator.SetPercentage(0, progress);
			}

			Pane.EmbeddedProgressIndicator.SetSubStatus(text ?? "");
		}

		public void ReportProgress(string text, double progress)
		{
			_SyncContext.Post(o => ReportProgressFromGUIThread(text, progress), null);
		}
	}
}
