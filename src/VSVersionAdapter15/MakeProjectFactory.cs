/*
 * Creates and attaches Visual C++ projects for the version adapter. CreateNewProject adds a
 * project from a default template found relative to VSBase, creates source, header and resource
 * filters with fixed extension lists, sets every configuration to typeUnknown, and wraps the
 * result in a MakeProject. WrapProject, which Attach calls, finds existing source and header
 * filters by their extension lists, then by their names, then falls back to the first filter.
 */
using System;


namespace VSVersionAdapter15
{
    public class MakeProjectFactory:VSVersionAdapter.IVCProjectFactory
    {
        public string ProjectExtension
        {
            get
            {
                return "vcxproj";
            }
        }

        public VSVersionAdapter.IVCProject CreateNewProject(EnvDTE.Solution solution, string destination, string fileName, string VSBase, bool exclusive)
        {
            // The template path is two directories above VSBase followed by
            // VC\VCWizards\default.vcxproj. A null project from AddFromTemplate returns null.
            var prj = solution.AddFromTemplate(VSBase + "..\\..\\VC\\VCWizards\\default." + ProjectExtension, destination, fileName, exclusive);

            if (prj == null)
                return null;
            
            // A null Object returns null; because this is a direct cast, any other object that is
            // not a VCProject throws.
            var vcprj = (Microsoft.VisualStudio.VCProjectEngine.VCProject)prj.Object;
            if (vcprj == null)
                return null;

            var cppFilter = (Microsoft.VisualStudio.VCProjectEngine.VCFilter)vcprj.AddFilter("Source files");
            var headerFilter = (Microsoft.VisualStudio.VCProjectEngine.VCFilter)vcprj.AddFilter("Header files");
            var resourceFilter = (Microsoft.VisualStudio.VCProjectEngine.VCFilter)vcprj.AddFilter("Resource files");

            // Semicolon-separated extension lists. The cpp and hpp entries are what WrapProject
            // later searches for.
            resourceFilter.Filter = "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav";
            cppFilter.Filter = "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx";
            headerFilter.Filter = "h;hpp;hxx;hm;inl;inc;xsd";

            // Every configuration of the new project gets ConfigurationType typeUnknown.
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg in (Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcprj.Configurations)
                cfg.ConfigurationType =Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeUnknown;

            return new MakeProject(solution, vcprj, cppFilter, headerFilter, prj.FullName);
        }

        internal static MakeProject WrapProject(EnvDTE.Solution solution, EnvDTE.Project prj)
        {
            var vcprj = prj.Object as Microsoft.VisualStudio.VCProjectEngine.VCProject;
            if (vcprj == null)
                return null;

            Microsoft.VisualStudio.VCProjectEngine.VCFilter genericFilter = null;
            Microsoft.VisualStudio.VCProjectEngine.VCFilter cppFilter = null;
            Microsoft.VisualStudio.VCProjectEngine.VCFilter headerFilter = null;

            // First pass: the first filter is kept as the generic fallback. Any filter whose
            // extension list contains cpp or hpp takes that role, so the last match wins; a list
            // containing both assigns the same filter to both roles.
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFilter filter in (Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcprj.Filters)
            {
                if (genericFilter == null)
                    genericFilter = filter;

                if (filter.Filter != null)
                {
                    if (filter.Filter.Contains("cpp"))
                        cppFilter = filter;
                    if (filter.Filter.Contains("hpp"))
                        headerFilter = filter;
                }
            }

            //For some unknown reason, VS may fail to read the 'Filter' property. Fortunately, we can fall back to the filter names.
            if (cppFilter == null || headerFilter == null)
                foreach (Microsoft.VisualStudio.VCProjectEngine.VCFilter filter in (Microsoft.VisualStudio.VCProjectEngine.IVCCollection)vcprj.Filters)
                {
                    if (genericFilter == null)
                        genericFilter = filter;

                    if (filter.Name != null)
                    {
                        // The name pass fills only roles that are still null, compares in lower
                        // case, and keeps the first match.
                        if (cppFilter == null && filter.Name.ToLower().Contains("source files"))
                            cppFilter = filter;
                        if (headerFilter == null && filter.Name.ToLower().Contains("header files"))
                            headerFilter = filter;
                    }
                }

            //Fallbacks
            if (cppFilter == null)
                cppFilter = genericFilter;
            // If the project has no filters at all, the generic fallback is also null and
            // MakeProject receives null filters.
            if (headerFilter == null)
                headerFilter = genericFilter;

            return new MakeProject(solution, vcprj, cppFilter, headerFilter, prj.FullName);
        }

        /// <summary>
        /// Returns null when the project's Object is not a VCProject.
        /// </summary>
        public VSVersionAdapter.IVCProject Attach(EnvDTE.Solution solution, EnvDTE.Project prj)
        {
            return WrapProject(solution, prj);
        }
    }
}
