/*
 * Wraps a Visual C++ project from the Visual Studio automation model behind IVCProject, exposing
 * its configurations, files, filters and project references. A configuration of type typeUnknown
 * is treated as a make configuration and wrapped as MakeConfiguration, and any other type is
 * wrapped as MSBuildConfigurationWrapper. The constructor sets the solution, project, source and
 * header filters and project file name, and ReattachToReloadedProject replaces all five together
 * from a fresh MakeProjectFactory.WrapProject result. The nested ProjectPseudofolder presents the
 * project root as a folder and reaches the project through the outer instance on every call, so it
 * follows any reattachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;
using VSVersionAdapter;
using System.IO;


namespace VSVersionAdapter15
{
	class MakeProject : IVCProject
	{
		VCProject _Project;
		Solution _Solution;
		VCFilter _Sources;
		VCFilter _Headers;
		string _ProjectFile;

		public MakeProject(Solution solution, VCProject prj, VCFilter vfSources, VCFilter vfHeaders, string prjFile)
		{
			_Solution = solution;
			_Project = prj;
			_Sources = vfSources;
			_Headers = vfHeaders;
			_ProjectFile = prjFile;
		}

		/// <summary>
		/// Rewraps the reloaded project and copies every field from that temporary wrapper, so this
		/// instance, and any ProjectPseudofolder holding it, now uses the new automation objects.
		/// </summary>
		public void ReattachToReloadedProject(Project prj)
		{
			var wrap = MakeProjectFactory.WrapProject(this._Solution, prj);
			this._Solution = wrap._Solution;
			this._Project = wrap._Project;
			this._Sources = wrap._Sources;
			this._Headers = wrap._Headers;
			this._ProjectFile = wrap._ProjectFile;
		}

		public string Name
		{
			get { return _Project.Name; }
		}

		public string FullPath
		{
			get { return _Project.ProjectFile; }
		}

		public IVCConfiguration[] Configurations
		{
			get
			{
				List<IVCConfiguration> configs = new List<IVCConfiguration>();
				// New wrappers are built on every read, and typeUnknown is the marker that
				// AddMakeConfiguration sets for make configurations.
				foreach (VCConfiguration config in (IVCCollection)_Project.Configurations)
					if (config.ConfigurationType == ConfigurationTypes.typeUnknown)
						configs.Add(new MakeConfiguration(config));
					else
						configs.Add(new MSBuildConfigurationWrapper(config));
				return configs.ToArray();
			}
		}

		/// <summary>
		/// Adds the configuration, then marks every configuration with that name as typeUnknown,
		/// skipping any that throws while being read or changed. Only the first match is wrapped
		/// together with baseConfig, and null is returned if nothing matched.
		/// </summary>
		public IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName)
		{
			_Project.AddConfiguration(newName);
			List<VCConfiguration> newConfigs = new List<VCConfiguration>();
			foreach (VCConfiguration config in (IVCCollection)_Project.Configurations)
				try
				{
					if (config.ConfigurationName == newName)
					{
						config.ConfigurationType = ConfigurationTypes.typeUnknown;
						newConfigs.Add(config);
					}
				}
				catch
				{
				}
			if (newConfigs.Count > 0)
				return new MakeConfiguration(newConfigs[0], baseConfig);
			return null;
		}

		/// <summary>
		/// Unlike AddMakeConfiguration, only the first configuration with the name is set to
		/// typeApplication, and exceptions are not caught.
		/// </summary>
		public IMSBuildConfiguration AddMSBuildConfiguration(string newName)
		{
			_Project.AddConfiguration(newName);
			foreach (VCConfiguration config in (IVCCollection)_Project.Configurations)
				if (config.ConfigurationName == newName)
				{
					config.ConfigurationType = ConfigurationTypes.typeApplication;
					return new MSBuildConfigurationWrapper(config);
				}
			return null;
		}

		public IProjectFolder SourceFilesFolder
		{
			// A new Folder is made on each read with the flag false; CreateVirtualFolder passes
			// true only for a filter it has just added.
			get { return new Folder(_Sources, false); }
		}

		public IProjectFolder HeaderFilesFolder
		{
			get { return new Folder(_Headers, false); }
		}

		public void AddFile(string fullPath)
		{
			_Project.AddFile(fullPath);
		}

		public string[] AllFiles
		{
			get
			{
				List<string> files = new List<string>();
				foreach (VCFile file in (IVCCollection)_Project.Files)
					files.Add(file.FullPath);
				return files.ToArray();
			}
		}

		public IProjectFile[] AllFileObjects
		{
			get
			{
				List<IProjectFile> project_files = new List<IProjectFile>();
				foreach (VCFile file in (IVCCollection)_Project.Files)
					project_files.Add(new ProjectFile(file));
				return project_files.ToArray();
			}
		}

		public string[] GetExcludedFilesForConfiguration(string cfgName, ExtensionFilter filter)
		{
			List<string> files = new List<string>();
			foreach (VCFile file in (IVCCollection)_Project.Files)
			{
				try
				{
					// The filter receives the lowercased extension with its leading dot: for
					// example, "Main.CPP" gives ".cpp". A null filter accepts every file.
					var ext = Path.GetExtension(file.FullPath).ToLower();
					if (filter != null && !filter(ext))
						continue;
					// Each check below skips the file through continue: no per-file configuration
					// list, no entry named cfgName, or that entry not excluded from build. A lookup
					// that throws skips it too.
					var files_cfgs = file.FileConfigurations as IVCCollection;
					if (files_cfgs == null)
						continue;
					var file_cfg = files_cfgs.Item(cfgName) as VCFileConfiguration;
					if (file_cfg == null)
						continue;
					if (!file_cfg.ExcludedFromBuild)
						continue;
				}
				catch
				{
					continue;
				}

				files.Add(file.FullPath);
			}

			return files.ToArray();
		}

		public string[] ReferencedProjectFullPaths
		{
			get
			{
				List<string> referenced = new List<string>();
				// The dependency's project is matched by plain, case-sensitive string equality
				// between its FileName and the stored project file, and the required projects of
				// every matching entry are added.
				foreach(BuildDependency build_dep in this._Solution.SolutionBuild.BuildDependencies)
				{
					if(build_dep.Project != null && build_dep.Project.FileName == this._ProjectFile)
						foreach(Project ref_prj in (object[])build_dep.RequiredProjects)
							referenced.Add(ref_prj.FileName);
				}
				return referenced.ToArray();
			}
		}

		public object Object
		{
			get { return this._Project.Object; }
		}

		public IProjectFolder CreateVirtualFolder(string name, string filter)
		{
			var coll = (IVCCollection)_Project.Filters;
			// An existing filter with this name is reused as is, and its wrapper looks up the
			// entries it holds; the filter pattern is applied only when a new filter is created.
			VCFilter f = (VCFilter)coll.Item(name);
			// created is true only when the filter was added here, and it is passed on to the
			// Folder.
			bool created = f == null;
			if (f == null)
			{
				f = (VCFilter)_Project.AddFilter(name);
				if (filter != null)
					f.Filter = filter;
			}
			return new Folder(f, created);
		}

		public IProjectFolder TryCreateFolderWrapper(ProjectItem folder)
		{
			// Returns null when the item is missing or its object is not a VC filter, as for a
			// file item.
			if(folder==null)
				return null;
			VCFilter f = folder.Object as VCFilter;
			if (f == null)
				return null;
			return new Folder(f, false);
		}

		public List<IVCProject> AllSolutionProjects
		{
			get 
			{
				var projs = new List<IVCProject>();
				// A fresh wrapper is made for each top-level project of the solution on every
				// read.
				foreach(Project prj in this._Solution.Projects)
					projs.Add(MakeProjectFactory.WrapProject(this._Solution, prj));
				return projs;
			}
		}

		public bool ReplaceFile(string oldRelativePath, string newRelativePath)
		{
			foreach(VCFile file in (IVCCollection)_Project.Files)
				if(StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, oldRelativePath)==0)
				{
					file.RelativePath = newRelativePath;
					return true;
				}
			return false;
		}

		public void AddProjectReference(Project prj)
		{
			VCReferences rs = this._Project.VCReferences as VCReferences;
			rs.AddProjectReference(prj);
		}

		public IProjectFile TryGetFileByName(string name)
		{
			// Returns null when the Files collection has no VCFile under that name.
			var f = ((IVCCollection)_Project.Files).Item(name) as VCFile;
			if (f == null)
				return null;
			return new ProjectFile(f);
		}

		public IProjectFolder RootPseudofolder
		{
			get { return new ProjectPseudofolder(this); }
		}

		class ProjectPseudofolder : IProjectFolder
		{
			MakeProject _Project;

			public ProjectPseudofolder(MakeProject makeProject)
			{
				this._Project = makeProject;
			}

			public IProjectFolder[] Subfolders
			{
				get
				{
					List<IProjectFolder> folders = new List<IProjectFolder>();
					// Only entries of the project's Items collection that are filters become
					// subfolders; Files below does the same for VCFile entries.
					foreach (object x in (IVCCollection)_Project._Project.Items)
						if (x is VCFilter)
							folders.Add(new Folder(x as VCFilter, false));
					return folders.ToArray();
				}
			}

			public IProjectFolder AddFolder(string name, string filter)
			{
				// An existing filter of that name is returned unchanged, with its pattern not
				// updated. A lookup that throws falls through to adding a new filter, and both
				// paths pass false to Folder.
				try
				{
					var existingFilter = ((IVCCollection)_Project._Project.Filters).Item(name) as VCFilter;
					if (existingFilter != null)
						return new Folder(existingFilter, false);
				}
				catch
				{
				}
				VCFilter f = (VCFilter)_Project._Project.AddFilter(name);
				if (filter != null)
					f.Filter = filter;
				return new Folder(f, false);
			}

			public IProjectFile[] Files
			{
				get
				{
					List<IProjectFile> files = new List<IProjectFile>();
					foreach (object file in (IVCCollection)_Project._Project.Items)
						if (file is VCFile)
							files.Add(new ProjectFile(file as VCFile));
					return files.ToArray();
				}
			}

			public IProjectFile AddFile(string relativePath)
			{
				try
				{
					// The lookup uses only the file-name part: for example, "src\a.cpp" is looked
					// up as "a.cpp". A match is returned instead of adding, and a lookup that
					// throws falls through to AddFile.
					var f = ((IVCCollection)_Project._Project.Files).Item(Path.GetFileName(relativePath)) as VCFile;
					if (f != null)
						return new ProjectFile(f);
				}
				catch
				{
				}
				return new ProjectFile((VCFile)_Project._Project.AddFile(relativePath));
			}

			public bool RemoveFileByName(string relativePath)
			{
				// Matches are collected first and removed after the loop, so the Files collection
				// is not changed while it is being enumerated. The result is true when at least
				// one file was removed.
				var files = new List<VCFile>();
				foreach (VCFile f in (IVCCollection)_Project._Project.Files)
					if (StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, relativePath) == 0)
						files.Add(f);
				foreach (var f in files)
					_Project._Project.RemoveFile(f);
				return files.Count > 0;
			}

			public string Name
			{
				get
				{
					return _Project._Project.Name;
				}
			}

			public string Filter
			{
				// The root pseudofolder has no filter pattern.
				get { return null; }
			}

			public void RemoveAllFiles()
			{
				// All files are copied out before removal for the same reason as in
				// RemoveFileByName; filters themselves stay.
				var files = new List<VCFile>();
				foreach (VCFile f in (IVCCollection)_Project._Project.Files)
					files.Add(f);
				foreach (var f in files)
					_Project._Project.RemoveFile(f);
			}

			/// <summary>
			/// The root pseudofolder has nothing to remove, so the call does nothing.
			/// </summary>
			public void RemoveSelf()
			{
			}

			public void RemoveSubfolderByName(string subfolder)
			{
				// Removes only the first filter whose name equals subfolder exactly, case
				// included; an unknown name changes nothing.
				foreach(VCFilter f in (IVCCollection)_Project._Project.Filters)
					if(f.Name==subfolder)
					{
						f.Remove();
						return;
					}
			}
		}
	}
}
