/*
 * Reads the licensed store type from the app settings.
 */
using System;
using System.Configuration;

namespace SmartGrocer {
	public enum StoreType { SingleStore, ChainStore }

	public static class Settings {
		public static class Licensing {
			/// <summary>
			/// Parsed on every access. Enum.Parse throws if the setting is missing or is not a
			/// StoreType name.
			/// </summary>
			public static StoreType StoreType => Enum.Parse<StoreType>(ConfigurationManager.AppSettings["StoreType"]);
		}
	}
}
