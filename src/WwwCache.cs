/*
 * Keeps downloaded content on disk under Application.persistentDataPath, keyed by file name and
 * version, and says whether and where a cached copy exists. Each cache path is
 * persistentDataPath/caching/<version>/<Base64 of the UTF-8 file name>, so each version has its
 * own folder. Unless told to skip it, WriteCache first looks for and deletes one older copy of the
 * same name. It then writes the bytes either raw or through SecureFile, with a key built from the
 * name and version. Readers call HasFileCached and then GetCachedUrl, and must decrypt with the
 * same key from GetEncryptionKey.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using allalor.common.log;
using allalor.common.security;
using allalor.common.typeregistry;
using UnityEngine;

namespace com.garrarel.snowstorm.versioning.unity
{
	public static class WwwCache
	{
		private const string FileProtocol = "file:///";
		private const string CachingDirectoryName = "caching";

		private const string IglooCloudBackupUtilClassName = "AllalorEngine.CloudBackupUtil";

		/// <summary>
		/// Looked up once, in the static constructor. It stays null off the iPhone player or when
		/// the type is not registered, and WriteCache then skips the call.
		/// </summary>
		private static readonly MethodInfo SetNoBackupFlagMethod;

		static WwwCache()
		{
			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				Type iglooCloudBackupUtilType = TypeRegistry.GetTypeFromClassName(IglooCloudBackupUtilClassName);
				if(iglooCloudBackupUtilType != null)
				{
					// GetMethod returns null when no public overload takes a single string.
					// WriteCache invokes it with a null target, so the method must be static.
					SetNoBackupFlagMethod = iglooCloudBackupUtilType.GetMethod("SetNoBackupFlag", new[]{typeof(string)});
				}
				else
				{
					Log.Fatal("Application is running on iOs but we couldn't find the 'No iCloud backup' flagging function from Igloo. Your app will most likely be rejected by Apple. Contact the Snowstorm team ASAP.");
				}
			}
		}

		private static string StrToBase64(string str)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
		}

		/// <summary>
		/// Example: fileName "a.json" at version 3 gives
		/// &lt;persistentDataPath&gt;/caching/3/YS5qc29u.
		/// </summary>
		private static string UrlToCachePath(string fileName, int version)
		{
			return CombinePaths(Application.persistentDataPath, 
								CachingDirectoryName, 
								version.ToString(), 
								StrToBase64(fileName));
		}

		private static string CombinePaths(params string[] chunks)
		{
			// Folds from an empty string; Path.Combine("", x) returns x, so the first chunk starts
			// the path.
			return chunks.Aggregate(string.Empty, Path.Combine);
		}

		public static bool HasFileCached(string fileName, int version)
		{
			// On the web player it reports no cache without touching the disk, matching
			// WriteCache, which writes nothing there.
			return !Application.isWebPlayer && DoesFileExist(UrlToCachePath(fileName, version));
		}

		private static bool DoesFileExist(string localPath)
		{
			return File.Exists(localPath);
		}

		/// <summary>
		/// Probes the midpoint of the range and only ever raises the lower bound, deleting the
		/// first cached version it hits, so at most one copy is removed. Example: currentVersion 4
		/// probes 2, then 3, then 4; version 1 is not probed, and currentVersion itself can be
		/// deleted.
		/// </summary>
		private static void RemoveCachedVersions(string fileName, int currentVersion)
		{
			// Zero means nothing was found, since probing starts at version 1.
			int versionWithCache = 0;
			int minimalPossibleVersionForCache = 1;
			while (currentVersion >= minimalPossibleVersionForCache)
			{
				int middle = (minimalPossibleVersionForCache + currentVersion) / 2;
				string currentMiddlePath = UrlToCachePath(fileName, middle);
				if (DoesFileExist(currentMiddlePath))
				{
					versionWithCache = middle;
					break;
				}
				minimalPossibleVersionForCache = middle + 1;
			}

			//We delete the previously cached version found.
			if (versionWithCache != 0)
			{
				string versionWithCachePath = UrlToCachePath(fileName, versionWithCache);
				try
				{
					File.Delete(versionWithCachePath);

					//We delete the folder if it's empty.
					string parentDirectoryName = Path.GetDirectoryName(versionWithCachePath);
					if (parentDirectoryName != null)
					{
						string[] files = Directory.GetFileSystemEntries(parentDirectoryName);
						// The version folder is removed only when this delete left it empty.
						if (files.Length == 0) Directory.Delete(parentDirectoryName);
					}
				}
				catch (Exception e)
				{
					// Failures are logged, not thrown, so a failed cleanup does not stop the write
					// that follows.
					Log.Error("Caught exception when deleting cached content for '{0}' at version '{1}'. Exception = '{2}'.", fileName, versionWithCache, e);
				}
			}
		}

		public static void WriteCache(string fileName, int version, byte[] fileContent, bool encryptFile, bool skipRemovePreviousVersions)
		{
			if (Application.isWebPlayer) return;

			//Removing previous cached version to save space.
			if (!skipRemovePreviousVersions) RemoveCachedVersions(fileName, version);

			//Writing
			string localPath = UrlToCachePath(fileName, version);
			// Runs on the target path before the folder or file is created.
			if(SetNoBackupFlagMethod != null) SetNoBackupFlagMethod.Invoke(null, new object[]{localPath});

			Log.Debug("Cached content for '{0}' at '{1}'.", fileName, localPath);
			try
			{
				string parentDirectoryName = Path.GetDirectoryName(localPath);
				if(parentDirectoryName != null && !Directory.Exists(parentDirectoryName)) Directory.CreateDirectory(parentDirectoryName);

				using(FileStream fileStream = File.Create(localPath, fileContent.Length))
				{
					if (encryptFile)
					{
						// The key is the name plus the version, so a reader must call
						// GetEncryptionKey with the same pair to decrypt.
						SecureFile.WriteSecureFile(GetEncryptionKey(fileName, version), fileContent, fileStream);
					}
					else
					{
						fileStream.Write(fileContent, 0, fileContent.Length);
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("Caught exception when caching content for '{0}'. Exception = '{1}'.", fileName, e);
				// Removes a partly written file so HasFileCached does not report it as cached.
				if (DoesFileExist(localPath)) File.Delete(localPath);
			}
		}

		public static void RemoveCachedFile(string fileName, int version)
		{
			// File.Delete does not fail on a missing file, but a missing version folder raises
			// DirectoryNotFoundException.
			File.Delete(UrlToCachePath(fileName, version));
		}

		public static string GetEncryptionKey(string fileName, int version)
		{
			// Example: "a.json" with version 3 gives "a.json3".
			return fileName + version;
		}

		public static string GetCachedUrl(string fileName, int version)
		{
			string localPath = UrlToCachePath(fileName, version);
			// Callers should check HasFileCached first, because a missing copy throws here instead
			// of returning null.
			if (!DoesFileExist(localPath)) throw new InvalidOperationException(string.Format("No cached content for file '{0}' at version '{1}'.", fileName, version));

			return FileProtocol + localPath;
		}
	}
}
