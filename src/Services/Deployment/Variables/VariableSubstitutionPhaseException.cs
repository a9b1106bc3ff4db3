namespace lorneZa.Services.Deployment.Variables
{
	/// <summary>
	/// Carries the machine-readable phase tag that <see cref="VariableSubstitutionService"/>
	/// produced for a substitution failure.
	/// </summary>
	/// <remarks>
	/// The phase is always a fixed literal (never file content, secret values,
	/// or thrown-exception messages) so it cannot leak sensitive data.
	/// </remarks>
	public sealed class VariableSubstitutionPhaseException : Exception
	{
		/// <summary>
		/// A fixed literal tag that identifies the failing step, for callers that branch on it.
		/// </summary>
		public string Phase { get; }

		/// <summary>
		/// The tag also goes into Message, so it must stay free of file content and secrets.
		/// </summary>
		public VariableSubstitutionPhaseException(string phase)
			: base("Variable substitution phase failed: " + phase)
		{
			Phase = phase;
		}
	}
}
