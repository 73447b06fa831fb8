using System;
using System.Reflection;

namespace SOLNOTEC.License
{
	/// <summary>
	/// What the driver's own files tell about it.
	/// </summary>
	public static class SOLNOTECLicenseFiles
	{
		/// <summary>
		/// The version of the driver's assembly, or empty when not known.
		/// </summary>
		public static String driverVersion(Assembly assembly)
		{
			Version lVersion = assembly?.GetName().Version;
			if (lVersion == null || lVersion.Equals(new Version(0, 0, 0, 0)))
				return String.Empty;
			return lVersion.ToString();
		}
	}
}
