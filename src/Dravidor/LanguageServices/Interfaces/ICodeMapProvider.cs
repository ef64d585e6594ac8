/*
 * Contracts between the engine and the code map window. The provider creates or fetches the window
 * for the current project. The window hands out transactions, in which nodes are found or created
 * and linked, and the changes reach the window only through Complete. Commands supplied by the
 * engine run inside such a transaction, report progress through ICodeMapProgress, can be aborted,
 * and each names the node types it supports.
 */
using System;
using System.Collections.Generic;

namespace Dravidor.LanguageServices.Interfaces
{
	public enum CodeMapNodeType
	{
		Unknown,
		Function,
		Variable,
		Structure
	}

	public enum CodeMapLinkType
	{
		Calls,
		Contains,
		InheritsFrom,
		UsesButDoesNotInherit,
		Implements
	}

	public delegate bool CodeMapGoToHandler(ICodeMapNode[] nodes);
	public delegate void BasicExceptionHandler(Exception ex);

	public interface ICodeMapProvider
	{
		ICodeMapWindow CreateOrGetCodeMapForCurrentProject(EnvDTE.DTE dte);
		void SetEntityAtCursorLocation(string selectedEntityId);
	}

	public interface ICodeMapWindow
	{
		IOwnedCodeMapTransaction BeginTransaction();
		ICodeMapNode[] SelectedNodes { get; }
		IEnumerable<CodeMapNodeType> SelectedNodeTypes { get; }
	}

	public interface ICodeMapNode
	{
		Guid LanguageID { get; set; }
		string Name { get; set; }
		string Description { get; set; }
		CodeMapNodeType Type { get; set; }
		/// <summary>
		/// UniqueID is the only node property with no setter; CreateNode and FindNode both take
		/// such an ID.
		/// </summary>
		string UniqueID { get; }
		string IDForLocationSearches { get; set; }
	}

	/// <summary>
	/// Changes to a code map that reach its window only when Complete is called.
	/// </summary>
	public interface IOwnedCodeMapTransaction
	{
		ICodeMapNode[] SelectedNodes { get; }
		ICodeMapNode FindNode(string uniqueId);
		ICodeMapNode CreateNode(string uniqueId);
		/// <summary>
		/// It takes both end nodes and the kind of relation between them.
		/// </summary>
		void CreateLinkIfMissing(ICodeMapNode sourceNode, ICodeMapNode destNode, CodeMapLinkType linkType);
		void SetInfoText(string text);
		ICodeMapNode[] GetAllGraphNodes();
		void Complete();
	}

	public interface ICodeMapProgress
	{
		/// <summary>
		/// A progress from 0 to 1 is the fraction done; any other value means unknown.
		/// </summary>
		void ReportProgress(string text, double progress);
	}

	public interface ICodeMapCommand
	{
		string ProgressOpName { get; }
		ICollection<CodeMapNodeType> SupportedNodeTypes { get; }
		string GetName(ICodeMapNode[] nodes);
		void Invoke(IOwnedCodeMapTransaction transaction, ICodeMapProgress progress);
		void Abort();
	}
}
