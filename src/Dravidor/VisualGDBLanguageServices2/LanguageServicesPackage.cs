using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Dravidor.LanguageServices;
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.VisualGDBLanguageServices2
{
	/// <summary>
	/// The package Visual Studio loads when the IntelliSense engine asks for the language-service
	/// wrapper factory, which it offers as a service.
	/// </summary>
	[PackageRegistration(UseManagedResourcesOnly = true)]
	[ProvideService(typeof(ILanguageServiceWrapperFactory))]
	[Guid(GuidList.guidVisualGDBLanguageServicesPkgString)]
	public sealed class LanguageServicesPackage : Package
	{
		protected override void Initialize()
		{
			base.Initialize();
			((IServiceContainer)this).AddService(typeof(ILanguageServiceWrapperFactory), new LanguageServiceFactory(), true);
		}
	}
}
