/*
 * Connects JSONLoader to Unity by adding a loading component to a given GameObject and handing
 * each load to it. Local paths become resource names: the trailing letter-only extension is
 * stripped and backslashes are turned into slashes. Other paths go to the web loader along with
 * their version. Dispose destroys the component.
 */
using System;
using com.garrarel.snowstorm.versioning.loaders;
using com.garrarel.snowstorm.versioning.unity.loaders.scripts;
using UnityEngine;
using System.Text.RegularExpressions;

namespace com.garrarel.snowstorm.versioning.unity.loaders
{
	public class UnityJSONLoader<TLoaderScriptType> : JSONLoader, IDisposable where TLoaderScriptType : JSONLoadingScript
	{
		protected TLoaderScriptType loadingScript;

		public UnityJSONLoader(string basePath, GameObject scriptAttachPoint, ushort retryCount = 0, float retryDelay = 0.25f, 
			bool enableLocalCaching = true, bool encryptCachedFiles = true) : base(basePath)
		{
			// Zero or negative delays are rejected even when retryCount is 0.
			if (retryDelay <= 0.0f) throw new ArgumentOutOfRangeException("retryDelay", retryDelay, "Should be > 0");
			// Encryption applies only to cached files. Because encryptCachedFiles defaults to
			// true, turning caching off also requires turning encryption off.
			if (encryptCachedFiles && !enableLocalCaching) throw new ArgumentException("Cannot enable encryption if caching is not enabled.");

			loadingScript = scriptAttachPoint.AddComponent<TLoaderScriptType>();
			loadingScript.RetryCount = retryCount;
			loadingScript.RetryDelay = retryDelay;
			loadingScript.EnableLocalCaching = enableLocalCaching;
			loadingScript.EncryptFiles = encryptCachedFiles;
		}

		public void Dispose()
		{
			if (loadingScript != null) 
			{
				UnityEngine.Object.Destroy(loadingScript);
				loadingScript = null;
			}
		}

		protected override void LoadImpl(string path, int version, Action<string> completionCallback)
		{
			if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
			if (completionCallback == null) throw new ArgumentNullException("completionCallback");

			if (IsLocalPath(path))
			{
				// Example: "data\\levels.json" becomes "data\\levels", then "data/levels".
				path = Regex.Replace(path, @"\.[a-zA-Z]*$", string.Empty);
				path = path.Replace('\\', '/');

				loadingScript.LocalLoad(path, completionCallback);
			}
			else
			{
				loadingScript.WebLoad(path, version, completionCallback);
			}
		}
	}	
}
