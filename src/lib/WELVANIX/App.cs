/*
 * Exposes one shared App instance that gives the entry assembly's name and the configured
 * connection string named App.
 */
using System.Configuration;
using System.Reflection;

namespace WELVANIX {
	public class App {
		public static App Instance { get; } = new App();
		public string EntryAssemblyName { get; } = Assembly.GetEntryAssembly().GetName().Name;
		public AppConnection Connection { get; } = new AppConnection();
	}

	public class AppConnection {
		/// <summary>
		/// Looked up on every access, not cached.
		/// </summary>
		public string AppConnectString => ConfigurationManager.ConnectionStrings["App"].ConnectionString;
	}
}
