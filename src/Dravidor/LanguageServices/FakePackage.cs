/*
 * A Package subclass that exposes its protected base Initialize internally, so other code can
 * initialize it.
 */
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Dravidor.LanguageServices
{
	public class FakePackage : Package
	{
		public FakePackage()
			: base()
		{

		}

		internal void Initialize()
		{
			base.Initialize();
		}
	}
}
