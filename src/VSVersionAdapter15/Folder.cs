/*
 * Wraps a Visual C++ project filter as an IProjectFolder for browsing and editing its subfilters
 * and files. Each read of Subfolders or Files builds fresh wrappers over the engine's current
 * collections. The add methods reuse an entry of the same name when one is found, and otherwise
 * create one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.VCProjectEngine;
using VSVersionAdapter;

namespace VSVersionAdapter15
{
	class Folder : IProjectFolder
	{
		VCFilter _Filter;
		/// <summary>
		/// When true, AddFolder and AddFile skip the existing-entry lookup; folders returned by
		/// this class leave it false.
		/// </summary>
		readonly bool _CreatedEmptyFolder;

		public Folder(VCFilter filter, bool createdEmptyFolder = false)
		{
			_Filter = filter;
			_CreatedEmptyFolder = createdEmptyFolder;
		}

		public IProjectFolder[] Subfolders
		{
			get
			{
				List<IProjectFolder> retval = new List<IProjectFolder>();
				foreach (VCFilter F in (IVCCollection)_Filter.Filters)
					retval.Add(new Folder(F));

				return retval.ToArray();
			}
		}

		public IProjectFolder AddFolder(string name, string filter)
		{
			VCFilter newFilter;

			if (!_CreatedEmptyFolder)
			{
				try
				{
					// Lookup exceptions are swallowed, so a failed lookup falls through to
					// creating the filter.
					var existingFilter = ((IVCCollection)_Filter.Filters).Item(name) as VCFilter;
					if (existingFilter != null)
						return new Folder(existingFilter);
				}
				catch
				{ }
			}

			newFilter = (VCFilter)_Filter.AddFilter(name);
			if (filter != null)
				newFilter.Filter = filter;
			
			return new Folder(newFilter);
		}

		public IProjectFile[] Files
		{
			get
			{
				List<IProjectFile> retval = new List<IProjectFile>();
				foreach (VCFile F in (IVCCollection)_Filter.Files)
					retval.Add(new ProjectFile(F));

				return retval.ToArray();
			}
		}

		public IProjectFile AddFile(string relativePath)
		{
			if (!_CreatedEmptyFolder)
			{
				try
				{
					// Only the file-name part is looked up, so "sub\x.cpp" is matched as "x.cpp".
					VCFile existingFile = ((IVCCollection)_Filter.Files).Item(Path.GetFileName(relativePath)) as VCFile;
					if(existingFile != null)
						return new ProjectFile(existingFile);
				}
				catch
				{ }
			}
			return new ProjectFile((VCFile)_Filter.AddFile(relativePath));
		}

		public bool RemoveFileByName(string relativePath)
		{
			// Matches are collected before removal so Files is not changed while it is enumerated;
			// the comparison ignores case.
			var toRemove = new List<VCFile>();
			foreach (VCFile f in (IVCCollection)_Filter.Files)
				if (StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, relativePath) == 0)
					toRemove.Add(f);

			foreach (var f in toRemove)
				_Filter.RemoveFile(f);

			return toRemove.Count != 0;
		}

		public string Name
		{
			get { return _Filter.Name; }
		}

		public string Filter
		{
			get { return _Filter.Filter; }
		}

		public void RemoveAllFiles()
		{
			// Files are copied to a list first for the same reason as in RemoveFileByName.
			var toRemove = new List<VCFile>();
			foreach (VCFile f in (IVCCollection)_Filter.Files)
				toRemove.Add(f);

			foreach (var f in toRemove)
				_Filter.RemoveFile(f);
		}

		public void RemoveSelf()
		{
			_Filter.Remove();
		}

		public void RemoveSubfolderByName(string subfolder)
		{
			foreach (VCFilter f in (IVCCollection)_Filter.Filters)
				if (f.Name == subfolder)
				{
					f.Remove();
					return;
				}
		}
	}
}
