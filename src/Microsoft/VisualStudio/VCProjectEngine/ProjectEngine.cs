/*
 * Declares COM interop interfaces and enums for the VCProjectEngine types: projects,
 * configurations, files, filters, tools, platforms, references and a generic collection. Every
 * interface is [ComImport] with a [Guid] and [TypeIdentifier], and every enum gives its scope and
 * type name in [TypeIdentifier], so the runtime treats each as equivalent to the type with the
 * same identity. Strings cross as BSTR, and object-typed members carry IDispatch pointers that the
 * caller casts to one of these interfaces. Only VCConfiguration.Rules is declared with an
 * interface type, IVCCollection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.VCProjectEngine
{
#pragma warning disable

        /// <summary>
        /// Wraps an engine collection. Deriving from IEnumerable lets foreach walk it, and
        /// DefaultMember names Item for late-bound default access.
        /// </summary>
        [Guid("EF0EF512-4AB7-4EEC-91D1-9E5E222EED81")]
    [TypeIdentifier]
    [ComImport]
    [DefaultMember("Item")]
    public interface IVCCollection : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM ID for a collection's enumerator. The custom marshaler
        /// turns the returned COM enumerator into a .NET IEnumerator, and new hides the inherited
        /// IEnumerable member with this marshalled one.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
        
        /// <summary>
        /// DispId 0 is the COM default-value ID. Index goes across as a VARIANT, so it is not tied
        /// to one .NET type, and the element comes back as an IDispatch object to cast to the
        /// expected interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Item(
            [MarshalAs(UnmanagedType.Struct)] object Index);

        [DispId(2302)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2302)] get; }
    }

    /// <summary>
    /// Declares no members. VCFile, VCFilter, VCProject and VCReferences derive from it, so any of
    /// them can be held as a VCProjectItem.
    /// </summary>
    [Guid("F00C7E4B-7D2B-4AFD-863C-E8ECAFA14F19")]
    [DefaultMember("parent")]
    [TypeIdentifier]
    [ComImport]
    public interface VCProjectItem
    {
    }

    /// <summary>
    /// Compiler tool settings. toolName at DispId 0 is the default member, matching the
    /// DefaultMember attribute; it is read-only, while the other properties here can also be set.
    /// </summary>
    [Guid("80b63513-3e87-44a5-8e12-4ba7f981153e")]
    [TypeIdentifier]
    [DefaultMember("toolName")]
    [ComImport]
    public interface VCCLCompilerTool
    {
        [DispId(0)]
        string toolName { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Takes and returns debugOption values, which must keep the numbers given in that enum.
        /// </summary>
        [DispId(12)]
        debugOption DebugInformationFormat { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] [param: In] set; }

        /// <summary>
        /// The include directories travel as one string, not a list, so changing one entry means
        /// reading, editing and writing back the whole value.
        /// </summary>
        [DispId(10)]
        string AdditionalIncludeDirectories { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(10)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Uses optimizeOption, whose values 0 to 4 are contiguous.
        /// </summary>
        [DispId(30)]
        optimizeOption Optimization { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(30)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(30)] [param: In] set; }
        [DispId(60)]
        string PreprocessorDefinitions { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(60)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(60)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Per-file configuration. Tool is an IDispatch object in both directions, so reading it needs
    /// a cast and setting it takes a COM object, not a name.
    /// </summary>
    [Guid("78875336-dfd3-4958-8296-e770bc369404")]
    [ComImport]
    [TypeIdentifier]
    public interface VCFileConfiguration
    {
        [DispId(512)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(512)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(500)]
        object Tool { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(500)] [return: MarshalAs(UnmanagedType.IDispatch)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(500)] [param: In] [param: MarshalAs(UnmanagedType.IDispatch)] set; }
        [DispId(501)]
        bool ExcludedFromBuild { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(501)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(501)] [param: In] set; }
    }

    /// <summary>
    /// RelativePath can be set, but FullPath is read-only. FileConfigurations returns an IDispatch
    /// collection object.
    /// </summary>
    [Guid("6EB8DCB9-F64B-471E-A295-14A41E3C099F")]
    [TypeIdentifier]
    [ComImport]
    public interface VCFile : VCProjectItem
    {
        [DispId(402)]
        string RelativePath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(402)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(402)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(401)]
        string FullPath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(401)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(400)]
        object FileConfigurations { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(400)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    /// <summary>
    /// Filter node in the project tree. Name and Filter are read/write strings, and Filters and
    /// Files give the nested collections as IDispatch objects.
    /// </summary>
    [Guid("719A2EDE-6E72-43EC-AB20-351E7C358F89")]
    [ComImport]
    [TypeIdentifier]
    public interface VCFilter : VCProjectItem
    {
        [DispId(2342)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2342)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [param: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] [DispId(2342)]  set; }

        /// <summary>
        /// Removes this filter itself, unlike RemoveFile, which takes the file object to drop.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2351)]
        void Remove();

        [DispId(2341)]
        string Filter { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2341)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)][param: In] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2341)]  set; }

        [DispId(2353)]
        object Filters { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2353)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(2354)]
        object Files { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2354)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        /// <summary>
        /// AddFilter and AddFile return the new item as an IDispatch object for the caller to cast.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(2345)]
        object AddFilter([MarshalAs(UnmanagedType.BStr)] string bstrName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(2348)]
        object AddFile([MarshalAs(UnmanagedType.BStr)] string bstrPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2350)]
        void RemoveFile([In] [MarshalAs(UnmanagedType.IDispatch)] object File);
    }

    /// <summary>
    /// Has one method, with no DispId: it takes a property name as a BSTR and returns the value as
    /// a BSTR.
    /// </summary>
    [ComImport]
    [Guid("E642C68E-B883-4f4f-B946-787A07FB3975")]
    [TypeIdentifier]
    public interface IVCRulePropertyStorage
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetEvaluatedPropertyValue([In][MarshalAs(UnmanagedType.BStr)] string bstrPropertyName);
    }
	
    /// <summary>
    /// The numbers are fixed to match the engine. Since 3 and 5 to 9 have no member, an int cast to
    /// this enum can hold an unnamed value, so test against the named members rather than a range.
    /// </summary>
    [TypeIdentifier("2FA4AAA3-0285-495E-AC12-8239B65791EA", "Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes")]
	 public enum ConfigurationTypes
    {
        typeUnknown = 0,
        typeApplication = 1,
        typeDynamicLibrary = 2,
        typeStaticLibrary = 4,
        typeGeneric = 10
    }

    /// <summary>
    /// Project configuration. ConfigurationName and Name are separate read/write properties, and
    /// Platform, DebugSettings, project and Tools come back as IDispatch objects.
    /// </summary>
    [ComImport]
    [Guid("921DD76B-A230-4028-8DAE-7FC88A605676")]
    [TypeIdentifier]
    public interface VCConfiguration
    {
        [DispId(700)]
        string ConfigurationName { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(700)] get; [param: In] [param: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(700)] set; }

        /// <summary>
        /// Reads and writes ConfigurationTypes values; see that enum for the gaps in its numbering.
        /// </summary>
        [DispId(732)]
        ConfigurationTypes ConfigurationType { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(732)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(732)] [param: In] set; }

        [DispId(705)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(705)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(705)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(706)]
        object Platform { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(706)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(702)]
        string OutputDirectory { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(702)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(702)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(728)]
        object DebugSettings { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(728)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        [DispId(701)]
        object project { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(701)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        [DispId(707)]
        object Tools { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(707)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        /// <summary>
        /// Takes a string and returns a string from the engine. The parameter is named In, a plain
        /// identifier beside the [In] attribute.
        /// </summary>
        [DispId(709)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string Evaluate([In] [MarshalAs(UnmanagedType.BStr)] string In);

        /// <summary>
        /// Unlike the other collections, Rules is marshalled as an interface and typed
        /// IVCCollection, so it can be enumerated and indexed without a cast.
        /// </summary>
        [DispId(781)]
        IVCCollection Rules { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(781)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Declares one property, WorkingDirectory, read and written as a BSTR.
    /// </summary>
    [ComImport]
    [Guid("4B7EB22D-C745-4F7A-95B7-A662D2A25ED4")]
    [TypeIdentifier]
    public interface VCDebugSettings
    {
        [DispId(2321)]
        string WorkingDirectory { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2321)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2321)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Project root. Configurations, Files, Filters, Items, VCReferences and Object are IDispatch
    /// objects to cast; ProjectFile is read-only.
    /// </summary>
    [ComImport]
    [Guid("DBF177F2-06DB-4A47-8AAD-C8E12BFD6C86")]
    [TypeIdentifier]
    public interface VCProject : VCProjectItem
    {
        [DispId(829)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(829)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(829)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(816)]
        string ProjectFile { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(816)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(808)]
        object Configurations { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(808)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        /// <summary>
        /// AddConfiguration takes a configuration name, while RemoveConfiguration takes the
        /// configuration object itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(805)]
        void AddConfiguration([In] [MarshalAs(UnmanagedType.BStr)] string ConfigurationName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(823)]
        void RemoveConfiguration([In] [MarshalAs(UnmanagedType.IDispatch)] object Config);

        [DispId(807)]
        object Files { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(807)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        /// <summary>
        /// Returns the added file as an IDispatch object. RemoveFile below expects such an object,
        /// not a path.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(803)]
        object AddFile([MarshalAs(UnmanagedType.BStr)] string bstrPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(806)]
        void RemoveFile([In] [MarshalAs(UnmanagedType.IDispatch)] object File);

        [DispId(818)]
        object Filters { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(818)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(814)]
        object AddFilter([MarshalAs(UnmanagedType.BStr)] string bstrFilterName);

        [DispId(825)]
        object Items { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(825)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(835)]
        object VCReferences { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(835)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(837)]
        object Object { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(837)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    /// <summary>
    /// NMake tool settings: command lines, output, preprocessor definitions, include search path
    /// and forced includes, all read/write BSTR strings.
    /// </summary>
    [Guid("023DE234-7E71-4FD3-9D29-F82EDFDCE51D")]
    [TypeIdentifier]
    [DefaultMember("toolName")]
    [ComImport]
    public interface VCNMakeTool
    {
        [DispId(1)]
        string BuildCommandLine { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(2)]
        string ReBuildCommandLine { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(3)]
        string CleanCommandLine { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(4)]
        string Output { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(4)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(10)]
        string PreprocessorDefinitions { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(10)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(11)]
        string IncludeSearchPath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(11)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(11)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(12)]
        string ForcedIncludes { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Linker settings. AdditionalLibraryDirectories and AdditionalDependencies are single strings,
    /// and GenerateDebugInformation is a bool.
    /// </summary>
    [Guid("6590D9E4-516E-447E-A9D9-A32C15BC562B")]
    [TypeIdentifier]
    [DefaultMember("toolName")]
    [ComImport]
    public interface VCLinkerTool
    {
        [DispId(9)]
        string AdditionalLibraryDirectories { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(9)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(9)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(20)]
        string AdditionalDependencies { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(20)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(20)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(50)]
        bool GenerateDebugInformation { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(50)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(50)] [param: In] set; }
    }

    /// <summary>
    /// Include, reference and library directory strings, each read and written as a BSTR.
    /// </summary>
    [ComImport]
    [Guid("E2A1C8FF-6174-49FA-9476-DC188BD947B5")]
    [TypeIdentifier]
    public interface VCPlatform
    {
        [DispId(2501)]
        string IncludeDirectories { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2501)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2501)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(2502)]
        string ReferenceDirectories { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2502)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2502)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(2503)]
        string LibraryDirectories { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2503)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2503)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Enumerable list of references. AddProjectReference takes a project object and returns the
    /// new reference as IDispatch.
    /// </summary>
    [ComImport]
    [Guid("692EF4E6-8596-4920-9558-66E69B9590DC")]
    [TypeIdentifier]
    [DefaultMember("Item")]
    public interface VCReferences : VCProjectItem, IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(902)]
        object AddProjectReference([In] [MarshalAs(UnmanagedType.IDispatch)] object proj);
    }

    /// <summary>
    /// The numbers are fixed to match the engine. Since 2 has no member, check named values rather
    /// than a range.
    /// </summary>
    [TypeIdentifier("2FA4AAA3-0285-495E-AC12-8239B65791EA", "Microsoft.VisualStudio.VCProjectEngine.debugOption")]
    public enum debugOption
    {
        debugDisabled = 0,
        debugOldStyleInfo = 1,
        debugEnabled = 3,
        debugEditAndContinue = 4
    }

    /// <summary>
    /// Contiguous values 0 to 4, matching the engine's numbering.
    /// </summary>
    [TypeIdentifier("2FA4AAA3-0285-495E-AC12-8239B65791EA", "Microsoft.VisualStudio.VCProjectEngine.optimizeOption")]
    public enum optimizeOption
    {
        optimizeDisabled = 0,
        optimizeMinSpace = 1,
        optimizeMaxSpeed = 2,
        optimizeFull = 3,
        optimizeCustom = 4
    }

#pragma warning restore
}
