/*
 * Gathers the nodes and links for a code map query in a separate graph, then merges them into the
 * window's graph in one update when Complete is called. FindNode and CreateNode pass IDs through
 * CodeMapProvider.EscapeID, so callers give unescaped IDs. The text set by SetInfoText is held
 * until the merge. Complete works once; later calls return at once.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Progression.CodeSchema;
using Microsoft.VisualStudio.Progression;

namespace Dravidor.LanguageServices
{	
	class CodeMapTransactionWrapper : IOwnedCodeMapTransaction
	{
		Graph _NewGraph;
		ICodeMapNode[] _InputNodes;
		CodeMapWindowWrapper _Window;
		/// <summary>
		/// Set at the end of Complete, so a repeated call neither merges again nor shows the info
		/// bar again.
		/// </summary>
		bool _Completed;
		string _PendingInfoMessage;
		public CodeMapTransactionWrapper(CodeMapWindowWrapper window, Graph newGraph, ICodeMapNode[] inputNodes)
		{
			_Window = window;
			_NewGraph = newGraph;
			_InputNodes = inputNodes;
		}

		public ICodeMapNode[] SelectedNodes
		{
			get { return _InputNodes; }
		}

		public ICodeMapNode FindNode(string uniqueId)
		{
            // Looks only in the transaction's own graph, so a node that exists just in the
            // window's graph gives null.
            GraphNode n = _NewGraph.Nodes.Get(CodeMapProvider.EscapeID(uniqueId));
            if (n == null)
                return null;
            return new NodeWrapper(n);
		}

		public ICodeMapNode CreateNode(string uniqueId)
		{
            GraphNode n = _NewGraph.Nodes.CreateNew(CodeMapProvider.EscapeID(uniqueId));
            NodeWrapper result = new NodeWrapper(n);
            result.LanguageID = _Window.Provider.LanguageId;
            _NewGraph.Nodes.Add(n);
            return result;
        }

		public void Complete()
		{
			if (_Completed)
				return;
			
			using( GraphTransactionScope tx = _Window.Pane.Graph.BeginUpdate(new object(), "CodeDB search", UndoOption.Add))
			{
				_Window.Pane.Graph.Merge(_NewGraph);
				tx.Complete();
			}

			// The info bar comes after the merge and shows only the last text given to
			// SetInfoText.
			if(_PendingInfoMessage != null)
				_Window.Pane.ShowInfoBar(new StandardInfoBar(_PendingInfoMessage));
            _Completed = true;
		}

		public void CreateLinkIfMissing(ICodeMapNode sourceNode, ICodeMapNode destNode, CodeMapLinkType linkType)
		{
			GraphCategory category;
	
			switch(linkType)
			{
				case CodeMapLinkType.Calls:
					category = LinkCategories.Calls;
					break;
				case CodeMapLinkType.Contains:
					category = LinkCategories.Contains;
					break;
				case CodeMapLinkType.InheritsFrom:
					category = LinkCategories.InheritsFrom;
					break;
				case CodeMapLinkType.UsesButDoesNotInherit:
					category = LinkCategories.FieldReference;
					break;
				case CodeMapLinkType.Implements:
					category = LinkCategories.Implements;
					break;
				default:
					throw new ArgumentException("Unsupported link type");
			}

			// Both nodes must be NodeWrapper instances, as FindNode and CreateNode return.
			// GetOrCreate keeps a repeated call from adding a second link.
			_NewGraph.Links.GetOrCreate((sourceNode as NodeWrapper).Node, (destNode as NodeWrapper).Node, "", category);
			if(linkType == CodeMapLinkType.Contains)
				(sourceNode as NodeWrapper).Node.SetValue("Group", GraphGroupStyle.Collapsed);
		}

		public void SetInfoText(string text)
		{
			_PendingInfoMessage = text;
		}

		public ICodeMapNode[] GetAllGraphNodes()
		{
			return _NewGraph.Nodes.Select(n => new NodeWrapper(n)).ToArray();
		}
	}
}
