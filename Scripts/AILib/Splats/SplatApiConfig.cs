using System;

namespace AILib.Splats {
	/// <summary>
	/// Key for direct calls to the world-generation service, read from the WORLDLABS_API_KEY
	/// environment variable. Calls through the game's backend need none.
	/// </summary>
	public static class SplatApiConfig {
		public static string ApiKey => Environment.GetEnvironmentVariable("WORLDLABS_API_KEY") ?? "";
		public static bool HasKey => !string.IsNullOrEmpty(ApiKey);
	}
}
