using Framework;

namespace App.Errors
{
	public static class AppSettings
	{
		public static string BasePath = Messages.B();

		public static ConfigStore Store = new ConfigStore();

		public static ServiceRegistry Registry = new ServiceRegistry();

		public static bool UseCache = false;

		public static string Locale = Messages.aC();

		public static long MaxSize = 50000000L;

		public static bool Verbose = false;

		public static bool Enabled = true;

		public static bool Debug = false;

		public static bool ReadOnly = false;

		public static bool Strict = false;

		public static bool Compressed = false;

		public static bool Encrypted = false;

		public static bool Logging = false;

		public static bool Trace = false;
	}

	/// <summary>The settings the program keeps between runs.</summary>
	public class ConfigStore
	{
		/// <summary>Where the carving pass starts, in bytes from the disk's start.</summary>
		public long ScanStartOffset;
	}

	public class ServiceRegistry
	{
	}
}
