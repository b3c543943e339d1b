using System;
using System.IO;
using System.Linq;

namespace com.garrarel.snowstorm.versioning.loaders
{
	public abstract class JSONLoader
	{
		private static readonly string[] WebSchemes = { "http://", "https://", "file://" };

		private readonly string m_BasePath;

		protected JSONLoader(string basePath)
		{
			m_BasePath = basePath;
		}

		public void Load(string path, int version, Action<string> completionCallback)
		{
			// Path.Combine drops the base path when path is rooted, so an absolute path is loaded
			// as given.
			LoadImpl(Path.Combine(m_BasePath, path), version, completionCallback);
		}

		protected abstract void LoadImpl(string path, int version, Action<string> completionCallback);

		protected static bool IsLocalPath(string path)
		{
			return !WebSchemes.Any(scheme => path.StartsWith(scheme, StringComparison.OrdinalIgnoreCase));
		}
	}
}
