namespace lorneZa.Services.Deployment.ConfigTransform
{
    /// <summary>
    /// Raised when a config-transform phase fails. Carries only a safe phase label.
    /// </summary>
    public sealed class TransformPhaseException : Exception
    {
        public string Phase { get; }

        /// <summary>
        /// The message carries only the phase label, never the failing input or any inner
        /// exception.
        /// </summary>
        public TransformPhaseException(string phase) : base($"Configuration transform phase failed: {phase}")
        {
            Phase = phase;
        }
    }
}
