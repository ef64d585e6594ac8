// Stand-in for Visual Studio's code-map API (Microsoft.VisualStudio.Progression and its
// CodeSchema), which ships only with Visual Studio and is on no package registry. It holds the
// members the language service calls, so the code map compiles; categories and properties that
// Microsoft.VisualStudio.GraphModel also has are handed on to it. Visual Studio supplies the real
// assembly at run time.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.GraphModel;
using CodeSchemas = Microsoft.VisualStudio.GraphModel.Schemas;

namespace Microsoft.VisualStudio.Progression
{
	public interface IGraphDocumentManager
	{
		IGraphDocumentWindowPane MostRecentlyActivated { get; }
		IGraphDocumentWindowPane CreateNewDgmlDocument(string caption);
		void AdviseGraphDocumentEvents(IGraphDocumentNotify notify);
		IEnumerable<IGraphDocumentWindowPane> Windows { get; }
	}

	public interface IGraphDocumentNotify
	{
		void OnGraphDocumentCreated(IGraphDocumentWindowPane window);
		void OnGraphDocumentClosed(IGraphDocumentWindowPane window);
	}

	public interface IGraphDocumentWindowPane : IServiceProvider
	{
		Graph Graph { get; }
		IEnumerable<GraphObject> Selection { get; }
		IEmbeddedProgressIndicator EmbeddedProgressIndicator { get; }
		void BeginIgnoreLayoutChanges();
		void EndIgnoreLayoutChanges();
		void Show();
		void ShowInfoBar(StandardInfoBar infoBar);
	}

	public interface IEmbeddedProgressIndicator
	{
		bool Initialized { get; }
		int CurrentStep { set; }
		bool IsIndeterminate { set; }
		void Initialize(ProgressControlFormFactor formFactor, bool knownProgress, ProgressTask task);
		void Uninitialize();
		void CompleteTask(string text);
		void SetStepResult(int step, StepResult result);
		void SetPercentageBlocks(double[] blocks);
		void SetPercentage(int step, double fraction);
		void SetSubStatus(string text);
	}

	public interface IProgressUIController
	{
	}

	public enum StepResult
	{
		InProgress,
		Failed
	}

	public enum ProgressControlFormFactor
	{
		Narrow
	}

	public class ProgressTask
	{
		public readonly string Title;
		public readonly string[] StepNames;
		public readonly Action<IProgressUIController> OnStop;

		public ProgressTask(string title, string[] stepNames, Action<IProgressUIController> onStop)
		{
			Title = title;
			StepNames = stepNames;
			OnStop = onStop;
		}
	}

	public class StandardInfoBar
	{
		public readonly string Message;

		public StandardInfoBar(string message)
		{
			Message = message;
		}
	}

	public delegate void ActionHandler(ActionContext context);

	public class ActionContext
	{
		public IEnumerable<GraphNode> InputNodes { get; set; }
		public readonly List<GraphNode> Handled = new List<GraphNode>();

		public void AddHandled(GraphNode node)
		{
			Handled.Add(node);
		}
	}

	public class GraphAction
	{
		public readonly ICollection<ActionHandler> ActionHandlers = new List<ActionHandler>();
	}

	public static class Actions
	{
		public static readonly GraphAction Open = new GraphAction();
	}

	/// <summary>
	/// The schema of the properties and categories that GraphModel does not have.
	/// </summary>
	public static class StandInSchema
	{
		public static readonly GraphSchema Schema = new GraphSchema("ProgressionStandIn");
	}

	public static class DgmlCommonSchema
	{
		public static GraphSchema Schema => CodeSchemas.DgmlCommonSchema.Schema;
	}

	public static class DgmlProperties
	{
		public static readonly GraphProperty Label = GraphCommonSchema.Label;
		public static readonly GraphProperty Language = StandInSchema.Schema.Properties.AddNewProperty("Language", typeof(string));
		public static readonly GraphProperty Description = StandInSchema.Schema.Properties.AddNewProperty("Description", typeof(string));
		public static readonly GraphProperty QueryPath = StandInSchema.Schema.Properties.AddNewProperty("QueryPath", typeof(string));
	}

	public static class GraphObjectExtensions
	{
		public static readonly GraphProperty IsCursorLocation = StandInSchema.Schema.Properties.AddNewProperty("IsCursorLocation", typeof(bool));
	}
}

namespace Microsoft.VisualStudio.Progression.CodeSchema
{
	public static class NodeCategories
	{
		public static GraphCategory Method => CodeSchemas.CodeNodeCategories.Method;
		public static GraphCategory Class => CodeSchemas.CodeNodeCategories.Class;
		/// <summary>
		/// Variables, unlike GraphModel's CodeNodeCategories.Field.
		/// </summary>
		public static readonly GraphCategory Field = StandInSchema.Schema.Categories.AddNewCategory("CodeSchema_Variable");
	}

	public static class LinkCategories
	{
		public static GraphCategory Calls => CodeSchemas.CodeLinkCategories.Calls;
		public static GraphCategory Contains => CodeSchemas.CodeLinkCategories.Contains;
		public static GraphCategory InheritsFrom => CodeSchemas.CodeLinkCategories.InheritsFrom;
		public static GraphCategory Implements => CodeSchemas.CodeLinkCategories.Implements;
		public static readonly GraphCategory FieldReference = StandInSchema.Schema.Categories.AddNewCategory("CodeSchema_FieldReference");
	}
}
