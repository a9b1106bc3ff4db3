namespace lorneZa.Services.Deployment
{
	/// <summary>
	/// Path-collapse defense for deployment-controlled relative paths. Keeps
	/// untrusted components from escaping their parent directory via <c>..</c>
	/// segments or absolute-path overrides.
	/// </summary>
	public static class DeploymentPathValidator
	{
		/// <summary>
		/// Returns true when <paramref name="userPath"/> resolves, after
		/// <see cref="Path.GetFullPath(string)"/>, to a location
		/// beneath <paramref name="baseDirectory"/>. Rejects rooted userPaths
		/// (<c>C:\Windows</c>, <c>/etc/passwd</c>, UNC) and userPath values
		/// containing <c>..</c> that would resolve outside the base.
		/// </summary>
		/// <remarks>
		/// A userPath that resolves to the base directory itself is accepted
		/// (returns true). Callers that need an existing file will reject it
		/// afterwards, since <c>File.Exists(directory)</c> is false.
		/// </remarks>
		public static bool IsPathWithinBase(string baseDirectory, string userPath)
		{
			// A blank base would make GetFullPath resolve against the working directory.
			if (string.IsNullOrWhiteSpace(baseDirectory))
				return false;

			// An empty userPath would combine to the base itself, so it is rejected here rather
			// than accepted by the equality check below.
			if (string.IsNullOrWhiteSpace(userPath))
				return false;

			// Rooted userPaths bypass the base join entirely — Path.Combine
			// prefers the rooted argument, so reject them upfront.
			if (Path.IsPathRooted(userPath))
				return false;

			// Both paths go through GetFullPath so that ".." segments collapse before the prefix
			// check, e.g. base C:\a with "x\..\..\b" becomes C:\b and is rejected.
			string baseFull;
			string candidateFull;
			try
			{
				baseFull = Path.GetFullPath(baseDirectory);
				candidateFull = Path.GetFullPath(Path.Combine(baseFull, userPath));
			}
			catch
			{
				// Malformed characters (null bytes, invalid name chars on the
				// host OS) cause ArgumentException from Path.Combine /
				// Path.GetFullPath. Treat as not-within-base.
				return false;
			}

			// Normalize the base to end with a separator so a sibling-prefix
			// like C:\base2 cannot be matched by StartsWith("C:\base").
			var baseWithSep = baseFull.EndsWith(Path.DirectorySeparatorChar)
				? baseFull
				: baseFull + Path.DirectorySeparatorChar;

			// Equality after GetFullPath covers the case where userPath resolves
			// to base itself (e.g., "." or trailing-separator inputs).
			if (string.Equals(candidateFull, baseFull, StringComparison.OrdinalIgnoreCase))
				return true;

			// Case-insensitive comparison handles Windows path semantics where
			// "C:\Foo" and "c:\foo" refer to the same location. On case-sensitive
			// filesystems this would over-match.
			return candidateFull.StartsWith(baseWithSep, StringComparison.OrdinalIgnoreCase);
		}
	}
}
