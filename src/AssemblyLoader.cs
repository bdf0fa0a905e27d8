namespace Rebex
{
	using System.Reflection;

	/// <summary>
	/// Loads assemblies that the libraries use only through reflection.
	/// </summary>
	internal static class AssemblyLoader
	{
		/// <summary>
		/// Loads the assembly with the given display name.
		/// </summary>
		public static Assembly B(string assemblyName)
		{
			return Assembly.Load(assemblyName);
		}
	}
}
