using System.Reflection;
using VisualGDBVersion;

[assembly: AssemblyVersion(Constants.AssemblyVersion)]
[assembly: AssemblyFileVersion(Constants.FileVersion)]
[assembly: AssemblyCompany(Constants.CompanyName)]
[assembly: AssemblyProduct(Constants.ProductName)]
[assembly: AssemblyCopyright(Constants.Copyright)]
