/*
 * Links Visual Studio code map (DGML graph) windows to a language service. It opens or reuses a
 * graph document, wraps its window panes, adds a context-menu command to each pane and sends graph
 * "Open" actions to a go-to callback. The provider subscribes to graph document events in its
 * constructor and keeps one CodeMapWindowWrapper per pane in a dictionary, dropping it when the
 * pane closes. The context menu is rebuilt from the node types of the selection: the first
 * matching command goes on the main entry and the rest become subcommands with consecutive IDs.
 * Commands work on a copy of the graph through a transaction, on a worker thread when a
 * synchronization context was captured, and a per-window flag lets only one such search run at a
 * time. Node ids are kept escaped and wrapped in parentheses, and are unescaped when read back.
 */
using EnvDTE;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.Progression.CodeSchema;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Dravidor.LanguageServices
{
    public class CodeMapProvider : ICodeMapProvider, IGraphDocumentNotify
    {
        /// <summary>
        /// ID of the main context-menu entry. Subcommands take consecutive IDs after it in the same
        /// group, and finding it already registered in a pane's command service stops a second
        /// registration there.
        /// </summary>
        private readonly CommandID _FirstCommandID;
        private readonly CodeMapGoToHandler _GoToCommand;
        private readonly ICodeMapCommand[] _ContextMenuCommands;
        public readonly Guid LanguageId;
        private IServiceProvider _Provider;
        private readonly BasicExceptionHandler _ExceptionHandler;
        private IGraphDocumentManager _GraphDocumentManager;

        /// <summary>
        /// EscapeID applies these pairs in list order and UnescapeID applies them in reverse, so
        /// "&amp;" must stay first.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> EscapeTable = new List<KeyValuePair<string, string>>
                                                                                 {
                                                                                        new KeyValuePair<string, string>("&", "&amp;"),
                                                                                        new KeyValuePair<string, string>("@", "&at;"),
                                                                                        new KeyValuePair<string, string>("<", "&lt;"),
                                                                                        new KeyValuePair<string, string>(">", "&gt;"),
                                                                                        new KeyValuePair<string, string>("(", "&leftb;"),
                                                                                        new KeyValuePair<string, string>(")", "&rightb;"),
                                                                                 };
        /// <summary>
        /// Returns the most recently activated graph window, or a new DGML document if there is
        /// none. It then shows the window and returns the cached wrapper for that pane, creating
        /// and caching one if OnGraphDocumentCreated returned early for it.
        /// </summary>
        public ICodeMapWindow CreateOrGetCodeMapForCurrentProject(DTE dte)
        {
            var window = _GraphDocumentManager.MostRecentlyActivated;
            
            if (window == null)
            {
                window = _GraphDocumentManager.CreateNewDgmlDocument("DravidorCodeMap.dgml");

                try
                {
                    // Layout updates are suspended while the template and schema are merged. The
                    // finally block always resumes them, and the empty catch means a template that
                    // fails to load still leaves an empty document.
                    window.BeginIgnoreLayoutChanges();

                    //We have to manually add this extra schema.
                    //Unlike Microsoft.VisualStudio.Progression.Implementation.GraphDocumentManager.CreateNewDgmlDocument, 
                    //IGraphDocumentManager.CreateNewDgmlDocument doesn't add DgmlCommonSchema.Schema or a Graph Category named "Code". 
                    //We have to do it manually.
                    
                    var templateAssembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("Microsoft.VisualStudio.ArchitectureExplorerPackage")).FirstOrDefault();
                    // When the ArchitectureExplorerPackage assembly is not loaded, nothing is
                    // merged and only the common schema is added below.
                    if (templateAssembly != null)
                    {
                        //Get the template for the code graph and merge it with the empty one. Since merger occurs inplace, 
                        //you will get a w/c template enriched with custom ctegories mined from the template.
                        using (var file = templateAssembly.GetManifestResourceStream("Microsoft.VisualStudio.Progression.Resources.StandardTemplate.dgml"))
                        {
                            var g = Graph.Load(file, DgmlCommonSchema.Schema);
                            window.Graph.Merge(g);
                        }
                    }
                    window.Graph.AddSchema(DgmlCommonSchema.Schema);
                }
                catch
                {
                }
                finally
                {
                    window.EndIgnoreLayoutChanges();
                }
            }

            
            window.Show();
            CodeMapWindowWrapper wrapper;
            if (!_WrapperDict.TryGetValue(window, out wrapper))
                _WrapperDict[window] = wrapper = new CodeMapWindowWrapper(window, this);
            
            return wrapper;
        }

        /// <summary>
        /// Maps each graph pane to its wrapper. Entries are added by OnGraphDocumentCreated and
        /// CreateOrGetCodeMapForCurrentProject, removed in OnGraphDocumentClosed, and visited by
        /// SetEntityAtCursorLocation.
        /// </summary>
        Dictionary<IGraphDocumentWindowPane, CodeMapWindowWrapper> _WrapperDict = new Dictionary<IGraphDocumentWindowPane, CodeMapWindowWrapper>();

        public CodeMapProvider(IServiceProvider provider, Guid languageId, Guid menuGroupId, int firstCommandId, CodeMapGoToHandler goToCommand, ICodeMapCommand[] otherCommands, BasicExceptionHandler handler)
        {
            _FirstCommandID = new CommandID(menuGroupId, firstCommandId);
            _ExceptionHandler = handler;

            // The handler is added to the global Open action, so opening any graph node reaches
            // OpenHandler.
            Microsoft.VisualStudio.Progression.Actions.Open.ActionHandlers.Add(new ActionHandler(OpenHandler));
            _GoToCommand = goToCommand;
            _ContextMenuCommands = otherCommands;
            LanguageId = languageId;
            _Provider = provider;

            var dm = provider.GetService(typeof (IGraphDocumentManager)) as IGraphDocumentManager;
            _GraphDocumentManager = dm;
            if (dm == null)
                throw new Exception("Failed to get an instance of IGraphDocumentManager");
            // Subscribing comes before walking the existing windows, so later windows arrive
            // through the OnGraphDocumentCreated event and those already open are handled by the
            // loop.
            dm.AdviseGraphDocumentEvents(this);
            foreach(var w in dm.Windows)
                OnGraphDocumentCreated(w);
        }

        private void OpenHandler(ActionContext context)
        {
            // Input nodes are marked handled only when the go-to callback returns true; with no
            // callback, or a false result, other Open handlers can still act on them.
            if (_GoToCommand != null && _GoToCommand(context.InputNodes.Select(n => new NodeWrapper(n)).ToArray()))
                foreach (GraphNode n in context.InputNodes)
                    context.AddHandled(n);
        }

        public void OnGraphDocumentClosed(IGraphDocumentWindowPane window)
        {
            _WrapperDict.Remove(window);
        }

        /// <summary>
        /// The first category, in the node's own order, that matches one of the three known ids
        /// decides the result. For example, a node listing Method before Class yields Function.
        /// </summary>
        internal static CodeMapNodeType GetNodeType(GraphNode node)
        {
            if (node == null)
                return CodeMapNodeType.Unknown;

            foreach (var c in node.Categories)
            {
                if (c.Id == NodeCategories.Method.Id)
                    return CodeMapNodeType.Function;

                //WARNING: NodeCategories.Field is incorrectly named. It actually contains variables. Fields (like MyStruct.Member1) have  CodeNodeCategories.Field id.

                if (c.Id == NodeCategories.Field.Id)
                    return CodeMapNodeType.Variable;

                if (c.Id == NodeCategories.Class.Id)
                    return CodeMapNodeType.Structure;
            }

            return CodeMapNodeType.Unknown;
        }

        /// <summary>
        /// Produces the id form that node lookups in SetEntityAtCursorLocation expect.
        /// </summary>
        public static string EscapeID(string id)
        {
            // Replacement order matters: "&" is escaped first so the "&" inside the later entities
            // is not escaped again. For example "a<b" becomes "(a&lt;b)".
            foreach (var kv in EscapeTable)
                id = id.Replace(kv.Key, kv.Value);

            //CodeMap does not allow id's that are not enclosed in entity tags or 'Import'.
            return "(" + id + ")";
        }

        /// <summary>
        /// Trim drops every leading and trailing parenthesis, which is safe here because
        /// parentheses inside the id were escaped. For example "(f&amp;leftb;&amp;rightb;)" becomes
        /// "f&amp;leftb;&amp;rightb;" and then "f()". Decoding "&amp;amp;" last turns
        /// "&amp;amp;lt;" back into "&amp;lt;" rather than "&lt;".
        /// </summary>
        public static string UnescapeID(string id)
        {
            id = id.Trim('(', ')');
            //Unescape in reverse
            foreach (var kv in EscapeTable.AsEnumerable().Reverse())
                id = id.Replace(kv.Value, kv.Key);

            return id;
        }

        /// <summary>
        /// Skips panes without a menu command service, panes that already have the first command
        /// ID, and the case where no context commands were given; in those cases no wrapper is
        /// stored here. Otherwise it stores a wrapper, replacing any earlier one, and adds the main
        /// entry. Errors go to OnException because this runs from the constructor and from document
        /// events.
        /// </summary>
        public void OnGraphDocumentCreated(IGraphDocumentWindowPane window)
        {
            try
            {
                var mcs = window.GetService(typeof(IMenuCommandService)) as IMenuCommandService;
                if (mcs == null)
                    return;

                if(mcs.FindCommand(_FirstCommandID)!=null || _ContextMenuCommands == null)
                    return;
                
                var cm = new CodeMapWindowWrapper(window, this);
                _WrapperDict[window] = cm;

                var cmd = new MainContextMenuCommandWrapper(_FirstCommandID, cm, mcs);
                try
                {
                    mcs.AddCommand(cmd);
                }
                catch (Exception ex)
                {
                    OnException(ex);
                }
            }
            catch (Exception ex)
            {
                OnException(ex);
            }
        }

        class MainContextMenuCommandWrapper : OleMenuCommand
        {
            readonly CodeMapWindowWrapper _Window;
            IMenuCommandService _MCS;
            ICodeMapCommand _FirstCommand;
            /// <summary>
            /// Node types from the last rebuild, so the menu is rebuilt only when the selection's
            /// type sequence changes.
            /// </summary>
            List<CodeMapNodeType> _LastNodeTypes = new List<CodeMapNodeType>();
            List<Subcommand> _CreatedSubcommands = new List<Subcommand>();

            public MainContextMenuCommandWrapper(CommandID id, CodeMapWindowWrapper window, IMenuCommandService mcs) : base(Exec, id)
            {
                _Window = window;
                _MCS = mcs;

                BeforeQueryStatus += ContextMenuCommandWrapper_BeforeQueryStatus;
                Enabled = Visible = false;
            }

            /// <summary>
            /// Runs before the menu is shown. It picks the commands that match the selection, puts
            /// the first on this entry and registers the rest as subcommands.
            /// </summary>
            void ContextMenuCommandWrapper_BeforeQueryStatus(object sender, EventArgs e)
            {
                var types = _Window.SelectedNodeTypes ?? new CodeMapNodeType[0];

                if (_LastNodeTypes.SequenceEqual(types))
                    return;

                _LastNodeTypes.Clear();
                _LastNodeTypes.AddRange(types);

                var cmds = new List<ICodeMapCommand>();

                // A command qualifies when any selected type appears in its SupportedNodeTypes. A
                // null SupportedNodeTypes never qualifies, and the kept commands stay in the
                // provider's order.
                foreach (var c in _Window.Provider._ContextMenuCommands)
                {
                    var nt = c.SupportedNodeTypes;
                    bool supported = false;
                    if (nt != null)
                        foreach (var t in types)
                        {
                            if (nt.Contains(t))
                            {
                                supported = true;
                                break;
                            }
                        }
                    if (supported)
                        cmds.Add(c);
                }

                // The old subcommands are removed before new ones are added, so their IDs can be
                // reused.
                foreach (var sc in _CreatedSubcommands)
                    _MCS.RemoveCommand(sc);
                _CreatedSubcommands.Clear();

                // With no match the entry is hidden and _FirstCommand is cleared, so Exec does
                // nothing.
                if (cmds.Count == 0)
                {
                    Enabled = Visible = false;
                    _FirstCommand = null;
                    return;
                }

                var nodes = _Window.SelectedNodes;
                _FirstCommand = cmds[0];
                Text = cmds[0].GetName(nodes);
                Enabled = Visible = true;

                int indexInGroup = 1;
                foreach (var c in cmds.Skip(1))
                {
                    // IDs count up from the main ID: with a first ID of 100 and three matching
                    // commands, the subcommands get 101 and 102. A subcommand is tracked only if
                    // AddCommand succeeded, so later removal touches only registered ones.
                    var sc = new Subcommand(new CommandID(CommandID.Guid, CommandID.ID + indexInGroup++), _Window, c)
                             {
                                 Visible = true,
                                 Enabled = true,
                                 Text = c.GetName(nodes)
                             };
                    try
                    {
                        _MCS.AddCommand(sc);
                        _CreatedSubcommands.Add(sc);
                    }
                    catch (Exception ex)
                    {
                        _Window.Provider.OnException(ex);
                    }
                }
            }

            private class Subcommand : OleMenuCommand
            {
                ICodeMapCommand _Command;
                readonly CodeMapWindowWrapper _Window;

                public Subcommand(CommandID id, CodeMapWindowWrapper window, ICodeMapCommand cmd)
                    : base(Exec, id)
                {
                    _Command = cmd;
                    _Window = window;
                }

                private static void Exec(object sender, EventArgs args)
                {
                    var menu = (Subcommand)sender;
                    DoExec(menu._Command, menu._Window);
                }

            }

            /// <summary>
            /// Starts a command on a copy of the pane's graph. Without a captured context it runs
            /// inline; otherwise it runs on a new thread with progress reporting.
            /// </summary>
            static void DoExec(ICodeMapCommand cmd, CodeMapWindowWrapper wnd)
            {
                if (cmd == null)
                    return;

                // The transaction is created on the calling thread before any background work,
                // because it copies the pane's graph and selection.
                var transaction = wnd.BeginTransaction();

                //The package is initialized synchronously, so this will only happen when the window is recreated.
                //In this case, return to the legacy mode of operation.
                if (wnd._SyncContext == null)
                {
                    cmd.Invoke(transaction, null);
                    transaction.Complete();
                }
                else
                {
					var progress = new ProgressReporter(wnd.Pane, wnd._SyncContext, cmd);

					// Exchange sets the flag to 1 and returns the old value; an old value of 1
					// means another search owns the flag, so it is left set.
					if (Interlocked.Exchange(ref wnd.SearchInProgress, 1) == 1)
					{
						MessageBox.Show("Another CodeMap search is currently active. Please cancel it first before starting another one.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						return;
					}
					
					// The command runs on a new thread, and completion is posted back to the
					// captured context. The flag is cleared in that posted callback on success, or
					// right away here if Invoke throws.
					new System.Threading.Thread(() =>
					{
						try
						{
							cmd.Invoke(transaction, progress);

							wnd._SyncContext.Post((o) =>
							{
								try
								{
									progress.Complete();
									transaction.Complete();
								}
								catch (Exception ex)
								{
									//This call may fail if the window has been closed.
									wnd.Provider.OnException(ex);
								}

								Interlocked.Exchange(ref wnd.SearchInProgress, 0);
							}, null);
						}
						catch (Exception ex)
						{
							wnd.Provider.OnException(ex);
							Interlocked.Exchange(ref wnd.SearchInProgress, 0);
						}
					}).Start();
				}
            }

            /// <summary>
            /// Runs the command chosen by the last BeforeQueryStatus; a null _FirstCommand makes
            /// DoExec return at once.
            /// </summary>
            private static void Exec(object sender, EventArgs args)
            {
                var menu = (MainContextMenuCommandWrapper)sender;
                DoExec(menu._FirstCommand, menu._Window);
            }
        }

        internal object GetService(Type type)
        {
            return _Provider.GetService(type);
        }

        /// <summary>
        /// Exceptions are dropped when no handler was supplied.
        /// </summary>
        internal void OnException(Exception ex)
        {
            _ExceptionHandler?.Invoke(ex);
        }

        /// <summary>
        /// The wrappers are copied first, so changes to the dictionary during the calls don't break
        /// the loop.
        /// </summary>
        public void SetEntityAtCursorLocation(string selectedEntityId)
        {
            foreach (var w in _WrapperDict.Values.ToArray())
                w.SetEntityAtCursorLocation(selectedEntityId);
        }
    }

    /// <summary>
    /// Exposes a GraphNode's DGML properties through ICodeMapNode; every read and write goes
    /// straight to the node.
    /// </summary>
    class NodeWrapper : ICodeMapNode
    {
        public readonly GraphNode Node;
        public NodeWrapper(GraphNode n)
        {
            Node = n;
        }

        public Guid LanguageID
        {
            get
            {
                // Returns Guid.Empty when the property is missing, or when TryParse fails and
                // leaves r empty. The setter writes the braced form, which TryParse accepts.
                string s = Node[DgmlProperties.Language] as string;
                if (s == null)
                    return Guid.Empty;
                Guid r;
                Guid.TryParse(s, out r);
                return r;
            }
            set { Node[DgmlProperties.Language] = "{" + value + "}"; }
        }

        public string Name
        {
            get { return Node[DgmlProperties.Label] as string; }
            set { Node[DgmlProperties.Label] = value; }
        }

        public string Description
        {
            get { return Node[DgmlProperties.Description] as string; }
            set { Node[DgmlProperties.Description] = value; }
        }

        public CodeMapNodeType Type
        {
            get { return CodeMapProvider.GetNodeType(Node); }

            // Unknown and other values throw before the node is touched.
            set
            {
                GraphCategory nc;

                switch (value)
                {
                    case CodeMapNodeType.Function:
                        nc = NodeCategories.Method;
                        break;

                    //WARNING: NodeCategories.Field is incorrectly named. It actually contains variables.
                    case CodeMapNodeType.Variable:
                        nc = NodeCategories.Field;
                        break;

                    case CodeMapNodeType.Structure:
                        nc = NodeCategories.Class;
                        break;

                    default:
                        throw new ArgumentException("Invalid node category");
                }

                //Remove old node type if exists
                foreach (var c in Node.Categories.ToArray())
                    Node.RemoveCategory(c);

                Node.AddCategory(nc);
            }
        }

        public string UniqueID
        {
            get
            {
                // Node ids are stored escaped, so they are unescaped here.
                return CodeMapProvider.UnescapeID(Node.Id.ToString());
            }
        }

        public string IDForLocationSearches
        {
            get { return Node[DgmlProperties.QueryPath] as string; }
            set { Node[DgmlProperties.QueryPath] = value; }
        }
    }

    /// <summary>
    /// Holds one graph pane, its owning provider, the context captured at creation and the search
    /// flag that DoExec uses.
    /// </summary>
    class CodeMapWindowWrapper : ICodeMapWindow
    {
        public readonly IGraphDocumentWindowPane Pane;

        //1 when there is an active search. This is set using Interlocked.Exchange.
        internal int SearchInProgress;

        public readonly CodeMapProvider Provider;
        /// <summary>
        /// Captured on the constructing thread; it is null when that thread has no context, which
        /// makes DoExec run commands inline.
        /// </summary>
        internal readonly SynchronizationContext _SyncContext;
        public CodeMapWindowWrapper(IGraphDocumentWindowPane pane, CodeMapProvider provider)
        {
            Pane = pane;
            Provider = provider;
            _SyncContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// The command edits a copy of the graph. Selected nodes are looked up by id in the copy,
        /// so the wrappers point at the copy's nodes and not at the live ones.
        /// </summary>
        public IOwnedCodeMapTransaction BeginTransaction()
        {
            var newGraph = Pane.Graph.Copy();
            var selected = Pane.Selection.Where(n => n is GraphNode).Select(n => (ICodeMapNode)new NodeWrapper(newGraph.Nodes.Get(((GraphNode)n).Id))).ToArray();
            return new CodeMapTransactionWrapper(this, newGraph, selected);
        }

        public ICodeMapNode[] SelectedNodes
        {
            get
            {
                return Pane.Selection.Where(n => n is GraphNode).Select(n => (ICodeMapNode)new NodeWrapper((GraphNode)n)).ToArray();
            }
        }

        /// <summary>
        /// Counts only nodes whose Language property parses to this provider's LanguageId, and the
        /// dictionary removes duplicates. For example, two selected methods and one
        /// foreign-language node yield just Function; an empty selection yields no types.
        /// </summary>
        public IEnumerable<CodeMapNodeType> SelectedNodeTypes
        {
            get
            {
                var nodeTypes = new Dictionary<CodeMapNodeType, bool>();
                foreach (GraphNode node in Pane.Selection.Where(n => n is GraphNode))
                {
                    var v = node[DgmlProperties.Language] as string;
                    Guid g;
                    if (v == null || !Guid.TryParse(v, out g) || g != Provider.LanguageId)
                        continue;
                    nodeTypes[CodeMapProvider.GetNodeType(node)] = true;
                }

                return nodeTypes.Keys;
            }
        }

        string _EntityAtCursorLocation;

        /// <summary>
        /// Moves the cursor-location marker from the previous entity to the new one; null clears
        /// it. A repeated id is ignored. Ids are escaped to match stored node ids, and the field
        /// changes only after both updates succeed, so a failed call is retried next time.
        /// </summary>
        internal void SetEntityAtCursorLocation(string selectedEntityId)
        {
            if (_EntityAtCursorLocation == selectedEntityId)
                return;

            try
            {
                if (_EntityAtCursorLocation != null)
                {
                    var oldNode = Pane.Graph.Nodes.Get(CodeMapProvider.EscapeID(_EntityAtCursorLocation));
                    if (oldNode != null)
                        oldNode[GraphObjectExtensions.IsCursorLocation] = false;
                }
                if (selectedEntityId != null)
                {
                    var newNode = Pane.Graph.Nodes.Get(CodeMapProvider.EscapeID(selectedEntityId));
                    if (newNode != null)
                        newNode[GraphObjectExtensions.IsCursorLocation] = true;
                }

                _EntityAtCursorLocation = selectedEntityId;
            }
            catch (Exception ex)
            {
                //This method can be called in wird circumstances - including from WndRouter thread, while the window has been disposed from the main thread, causing some assertions
                //Just ignore any problems until a better solution is found.
                Provider.OnException(ex);
            }
        }
    }
}
