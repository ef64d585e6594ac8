/*
 * Wraps a single project file item. It lets callers set and query build exclusion per
 * configuration, change the file's relative path and read evaluated custom properties. Each
 * per-configuration operation scans the file's 1-based configuration collection and matches
 * entries by exact Name comparison.
 */
using System;

using VSVersionAdapter;
using MVP = Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter15
{
	internal class ProjectFile : VSVersionAdapter.IProjectFile
	{
		private MVP.VCFile _File;
		public ProjectFile(MVP.VCFile file) { this._File = file; }
		public string FullPath { get { return this._File.FullPath; } }
		/// <summary>
		/// Every configuration whose name matches is updated, and if none matches the call does
		/// nothing.
		/// </summary>
		public void ExcludeFromBuild(string configurationName, bool exclude)
		{
			MVP.IVCCollection Configurations = (MVP.IVCCollection)_File.FileConfigurations;
			// The collection is 1-based, so i runs from 1 through Count inclusive.
			for (int i = 1; i <= Configurations.Count; i++)
			{
				MVP.VCFileConfiguration Cfg = (MVP.VCFileConfiguration)Configurations.Item(i);
				if (Cfg.Name == configurationName)
					Cfg.ExcludedFromBuild = exclude;
			}
		}

		public void ReplaceRelativePath(string newRelativePath)
		{
			this._File.RelativePath = newRelativePath;
		}

		/// <summary>
		/// A configuration name that is not found gives false, the same result as a file that is
		/// not excluded.
		/// </summary>
		public bool IsExcludedFromBuild(string configurationName)
		{
			MVP.IVCCollection Configurations = (MVP.IVCCollection)_File.FileConfigurations;
			for (int i = 1; i <= Configurations.Count; i++)
			{
				MVP.VCFileConfiguration Cfg = (MVP.VCFileConfiguration)Configurations.Item(i);
				if (Cfg.Name == configurationName)
					return Cfg.ExcludedFromBuild;
			}
			return false;
		}

		//Retrieves the value of a custom property.
		public string GetCustomPropertyValue(string cfgName, string propertyName)
		{
			// Returns null when no configuration has the name cfgName.
			MVP.IVCCollection Configurations = (MVP.IVCCollection)_File.FileConfigurations;
			for (int i = 1; i <= Configurations.Count; i++)
			{
				MVP.VCFileConfiguration Cfg = (MVP.VCFileConfiguration)Configurations.Item(i);
				if (Cfg.Name == cfgName)
				{
					// The file configuration's tool must implement rule property storage, or an
					// InvalidOperationException is thrown.
					var Ruleset = Cfg.Tool as MVP.IVCRulePropertyStorage;
					if (Ruleset == null)
						throw new InvalidOperationException("The file item does not contain any custom properties");

					return Ruleset.GetEvaluatedPropertyValue(propertyName);
				}
			}    
			return null;
		}

	}
}
