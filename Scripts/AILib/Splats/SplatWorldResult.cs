namespace AILib.Splats {
	/// <summary>
	/// Outcome of generating a world: the parsed world, a failure message, or a job still running
	/// that can be resumed later (Resumable, with the message naming the operation id).
	/// </summary>
	public class SplatWorldResult {
		public bool Success { get; private set; }
		public bool Resumable { get; private set; }
		public SplatWorldInfo Info { get; private set; }
		public string ErrorMessage { get; private set; }

		public static SplatWorldResult Ok(SplatWorldInfo info) => new SplatWorldResult { Success = true, Info = info };
		public static SplatWorldResult Fail(string error) => new SplatWorldResult { ErrorMessage = error };
		public static SplatWorldResult StillGenerating(string message) => new SplatWorldResult { Resumable = true, ErrorMessage = message };
	}
}
