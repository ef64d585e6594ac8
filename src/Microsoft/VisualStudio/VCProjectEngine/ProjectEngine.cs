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
        /// COM interface declarations for the C++ project model, matched by Guid and
        /// TypeIdentifier; a changed Guid, DispId or member order breaks the binding.
        /// </summary>
        [Guid("EF0EF512-4AB7-4EEC-91D1-9E5E222EED81")]
    [TypeIdentifier]
    [ComImport]
    [DefaultMember("Item")]
    public interface IVCCollection : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM enumerator id; the custom marshaler turns the COM
        /// enumerator into an IEnumerator for foreach.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
        
        /// <summary>
        /// DispId 0 makes Item the default member, matching DefaultMember above.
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
    /// Declared without members; it serves as a base type for VCFile and VCFilter.
    /// </summary>
    [Guid("F00C7E4B-7D2B-4AFD-863C-E8ECAFA14F19")]
    [DefaultMember("parent")]
    [TypeIdentifier]
    [ComImport]
    public interface VCProjectItem
    {
    }

    [Guid("80b63513-3e87-44a5-8e12-4ba7f981153e")]
    [TypeIdentifier]
    [DefaultMember("toolName")]
    [ComImport]
    public interface VCCLCompilerTool
    {
        [DispId(0)]
        string toolName { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(12)]
        debugOption DebugInformationFormat { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(12)] [param: In] set; }

        [DispId(10)]
        string AdditionalIncludeDirectories { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(10)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(30)]
        optimizeOption Optimization { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(30)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(30)] [param: In] set; }
        [DispId(60)]
        string PreprocessorDefinitions { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(60)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(60)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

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

    [Guid("6EB8DCB9-F64B-471E-A295-14A41E3C099F")]
    [TypeIdentifier]
    [ComImport]
    public interface VCFile : VCProjectItem
    {
        [DispId(402)]
        string RelativePath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(402)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(402)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(401)]
        string FullPath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(401)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Typed as object; the value is a COM dispatch pointer that callers cast to the interface
        /// they need.
        /// </summary>
        [DispId(400)]
        object FileConfigurations { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(400)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    [Guid("719A2EDE-6E72-43EC-AB20-351E7C358F89")]
    [ComImport]
    [TypeIdentifier]
    public interface VCFilter : VCProjectItem
    {
        [DispId(2342)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2342)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [param: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] [DispId(2342)]  set; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2351)]
        void Remove();

        [DispId(2341)]
        string Filter { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2341)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)][param: In] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2341)]  set; }

        [DispId(2353)]
        object Filters { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2353)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

        [DispId(2354)]
        object Files { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2354)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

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
    /// Values follow the COM type library, not a sequence; 3 and 5 to 9 are unused, so keep the
    /// numbers when adding members.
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

    [ComImport]
    [Guid("921DD76B-A230-4028-8DAE-7FC88A605676")]
    [TypeIdentifier]
    public interface VCConfiguration
    {
        [DispId(700)]
        string ConfigurationName { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(700)] get; [param: In] [param: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(700)] set; }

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

        [DispId(709)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string Evaluate([In] [MarshalAs(UnmanagedType.BStr)] string In);

        /// <summary>
        /// Returns IVCCollection, whose Item is reached by index or name through the default
        /// member.
        /// </summary>
        [DispId(781)]
        IVCCollection Rules { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(781)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport]
    [Guid("4B7EB22D-C745-4F7A-95B7-A662D2A25ED4")]
    [TypeIdentifier]
    public interface VCDebugSettings
    {
        [DispId(2321)]
        string WorkingDirectory { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2321)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2321)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

#pragma warning restore
}
