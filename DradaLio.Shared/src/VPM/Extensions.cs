using System;

namespace VPM
{
	public static class Extensions
	{
		public static string GetName(this Type type)
		{			
			// Produces "Namespace.Type, AssemblyName" so that Type.GetType can find types from
			// other assemblies. mscorlib types stay unqualified because Type.GetType searches
			// mscorlib anyway.
			string ret = type.FullName;

			// If the module is "common language runtime library", it means the assembly
			// was built with C#, and it's mscorlib.dll (generics types get a special module, but a simple name is needed)
			if (type.Module.ScopeName != "CommonLanguageRuntimeLibrary")
			{
				ret = string.Format("{0}, {1}", ret, type.Assembly.GetName().Name);
			}

			return ret;
		}
	}
}
