using System;
using System.Windows.Controls;
using Dravidor.LanguageServices.Interfaces;

namespace DravidorVsWpfGUI
{
	/// <summary>
	/// The navigation bar that the language service inserts into the editor's panel, docked above
	/// the editor host.
	/// </summary>
	public class SmartNavigationBar : Border, ISmartNavigationBar
	{
		readonly ILanguageServiceWrapper _Service;
		readonly IntPtr _ThemedImageList;
		readonly Control _EditorHost;

		public SmartNavigationBar(ILanguageServiceWrapper service, IntPtr themedImageList, Control editorHost)
		{
			_Service = service;
			_ThemedImageList = themedImageList;
			_EditorHost = editorHost;
			DockPanel.SetDock(this, Dock.Top);
		}
	}
}
