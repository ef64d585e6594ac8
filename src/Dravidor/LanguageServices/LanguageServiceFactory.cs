/*
 * Builds a language service wrapper around a raw service and sites it either on the given
 * container or on a FakePackage attached to a service provider pulled out of that container by
 * reflection. The choice comes from an optional integer registry value under HKLM. Enabled, the
 * default, always uses the workaround. Disabled never does. Conditional uses it only when the site
 * returns no Package service. Any exception, including a failed reflection step, makes the method
 * return null.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.LanguageServices
{
	public class LanguageServiceFactory : ILanguageServiceWrapperFactory
	{
		enum PackageSiteWorkaroundMode
		{
			Disabled,
			Enabled,
			Conditional
		}

		public ILanguageServiceWrapper CreateVsLanguageService(IServiceContainer site, ILanguageService rawService, Guid smartTagCommandSet)
		{
			try
			{
				var impl = new LanguageServiceImpl(rawService, smartTagCommandSet);

				// Enabled stays in effect when the key or value is missing, is not an int, or
				// reading it throws.
				var packageWorkaroundMode = PackageSiteWorkaroundMode.Enabled;
				try
				{
					using (var dravidorKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings"))
						if (dravidorKey != null)
						{
							var val = dravidorKey.GetValue("PackageSiteWorkaroundMode");
							// An int outside 0–2 casts to an unnamed enum value that matches no
							// case, so usePackageWorkaround stays false.
							if (val is int)
								packageWorkaroundMode = (PackageSiteWorkaroundMode)(int)val;
						}
				}
				catch
				{
				}

				bool usePackageWorkaround = false;

				switch (packageWorkaroundMode)
				{
					case PackageSiteWorkaroundMode.Enabled:
						usePackageWorkaround = true;
						break;
					case PackageSiteWorkaroundMode.Disabled:
						usePackageWorkaround = false;
						break;
					case PackageSiteWorkaroundMode.Conditional:
						usePackageWorkaround = (site.GetService(typeof(Microsoft.VisualStudio.Shell.Package)) == null);
						break;
				}

				if (usePackageWorkaround)
				{
					Type t = site.GetType();
					// Walk up from the site's runtime type to the first base type named Package,
					// because the private field read next is declared there.
					while (t != null && t.Name != "Package")
						t = t.BaseType;
					if (t == null)
						throw new Exception("Cannot find Visual Studio package type");
					var serviceProviderField = t.GetField("_provider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
					if (serviceProviderField == null)
						throw new Exception("Cannot find service provider in the package object");

					var serviceProviderWrapper = serviceProviderField.GetValue(site);
					if (serviceProviderWrapper == null)
						throw new Exception("Cannot extract service provider wrapper from package object");

					// The wrapper's own private serviceProvider field holds the OLE provider that
					// the fake package is sited on.
					var serviceProviderInnerField = serviceProviderWrapper.GetType().GetField("serviceProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
					if (serviceProviderInnerField == null)
						throw new Exception("Cannot find serviceProvider field in the provider wrapper");

					var serviceProvider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)serviceProviderInnerField.GetValue(serviceProviderWrapper);
					if (serviceProvider == null)
						throw new Exception("Cannot extract service provider object from package object");
					// The fake package is sited and initialized before impl receives it.
					var fp = new FakePackage();
					((IVsPackage)fp).SetSite(serviceProvider);
					fp.Initialize();
					impl.SetSite(fp);
				}
				else
					impl.SetSite(site);
				// Runs after SetSite in either branch.
				impl.PerformPostSetSiteInitialization();
				return impl;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
