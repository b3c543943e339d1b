/*
 * A MonoBehaviour that performs the loads UnityJSONLoader requests, on Unity's main loop.
 * LocalLoad and WebLoad only enqueue work, and Update drains the queue each frame. Local loads
 * read a TextAsset through the resource wrapper. Web loads run a coroutine that prefers the
 * WwwCache copy, decrypts it when EncryptFiles is set, caches fresh downloads, and retries
 * failures after RetryDelay. Results go to completionCallback, with null on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using allalor.common.log;
using allalor.common.security;
using Snowstorm.IglooUtils.Resources;
using UnityEngine;

namespace com.garrarel.snowstorm.versioning.unity.loaders.scripts
{
	public class JSONLoadingScript : MonoBehaviour
	{
		private ushort m_RetryCount;
		public ushort RetryCount { get { return m_RetryCount; } internal set { m_RetryCount = value; } }

		private float m_RetryDelay;
		public float RetryDelay { get { return m_RetryDelay; } internal set { m_RetryDelay = value; } }

		private bool m_EnableLocalCaching;
		public bool EnableLocalCaching { get { return m_EnableLocalCaching; } internal set { m_EnableLocalCaching = value; } }

		private bool m_EncryptFiles;
		public bool EncryptFiles { get { return m_EncryptFiles; } internal set { m_EncryptFiles = value; } }

		/// <summary>
		/// Queued work runs in the next Update, in the order it was queued.
		/// </summary>
		protected Queue<Action> updateLoopQueue = new Queue<Action>();

		protected void QueueToUpdateLoop(Action action)
		{
			if (action == null) throw new ArgumentNullException("action");

			updateLoopQueue.Enqueue(action);
		}

		/// <summary>
		/// Actions queued during the drain run in the same frame, because the loop re-checks Count.
		/// </summary>
		private void Update()
		{
			while(updateLoopQueue.Count > 0)
			{
				Action deferredAction = updateLoopQueue.Dequeue();
				deferredAction();
			}
		}

		private void OnDestroy()
		{
			updateLoopQueue.Clear();
			// After this the queue is null, so LocalLoad or WebLoad on a destroyed component
			// throws NullReferenceException.
			updateLoopQueue = null;
		}

		public void LocalLoad(string path, Action<string> completionCallback)
		{
			QueueToUpdateLoop(()=> LocalLoad_Impl(path, completionCallback));
		}

		protected virtual void LocalLoad_Impl(string path, Action<string> completionCallback)
		{
			TextAsset dataAsset = IglooResourceLoadingWrapper.Load<TextAsset>(path);

			if (dataAsset != null)
			{
				completionCallback(dataAsset.text);
			}
			else
			{
				// A missing resource reports null, the same as a failed web load.
				completionCallback(null);
			}
		}

		public void WebLoad(string path, int version, Action<string> completionCallback)
		{
			// StartCoroutine is also deferred, so the coroutine is started from Update.
			QueueToUpdateLoop(()=> StartCoroutine(WebLoad_Coroutine(path, version, completionCallback)));
		}

		protected virtual IEnumerator WebLoad_Coroutine(string path, int version, Action<string> completionCallback)
		{
			// RetryCount counts retries, so the total number of attempts is one more; RetryCount 2
			// gives attempts 1 to 3.
			int retryCountPlusOne = 1 + RetryCount;
			int retryAttemptNum = 1;
			do
			{
				bool useCachedResource = EnableLocalCaching && WwwCache.HasFileCached(path, version);
				string actualPath = path;
				// A cached copy is read through WWW as a file URL, in the same way as a download.
				if (useCachedResource) actualPath = WwwCache.GetCachedUrl(path, version);

				Log.Debug("Loading template '{0}' (attempt {1} of {2}).", actualPath, retryAttemptNum, retryCountPlusOne);
				using(WWW www = new WWW(Uri.EscapeUriString(actualPath)))
				{
					yield return www;

					string errorString = www.error;
					if (string.IsNullOrEmpty(errorString))
					{					
						// Only cached reads are decrypted. A fresh download is passed on as-is and
						// encrypted when WwwCache writes it.
						if (useCachedResource && EncryptFiles)
						{
							using (MemoryStream ms = new MemoryStream(www.bytes))
							{
								string encryptionKey = WwwCache.GetEncryptionKey(path, version);
								string decryptedData;
								try
								{
									byte[] unencryptedBytes = SecureFile.ReadSecureFile(encryptionKey, ms);
									decryptedData = Encoding.UTF8.GetString(unencryptedBytes);
								}
								catch (Exception e)
								{
									//A corrupt cached file is removed, and the next attempt loads from the path.
									Log.Error("Caught exception when reading cached content for '{0}' at version '{1}'. Exception = '{2}'.", path, version, e);
									WwwCache.RemoveCachedFile(path, version);
									// In a do-while, continue jumps to the condition and skips the
									// increment, so a bad cache read does not use up an attempt.
									continue;
								}
								completionCallback(decryptedData);
							}
						} 
						else
						{
							completionCallback(www.text);
						}

						// Only fresh downloads are written. Passing false lets WriteCache remove
						// an older cached version first.
						if (EnableLocalCaching && !useCachedResource)
						{
							WwwCache.WriteCache(path, version, www.bytes, EncryptFiles, false);
						}

						yield break;
					}
					else
					{
						Log.Error("Error while loading json at {0} : {1} (attempt {2} of {3}).",
							actualPath, errorString, retryAttemptNum, retryCountPlusOne);

						// The last attempt reports null with no delay.
						if (retryAttemptNum >= retryCountPlusOne)
						{
							completionCallback(null);
							yield break;
						}

						//Wait a little bit before retrying.
						yield return new WaitForSeconds(RetryDelay);
					}
				}

				// Only failed downloads that are followed by a delay reach this increment.
				retryAttemptNum++;
			} 
			while(retryAttemptNum <= retryCountPlusOne);
		}
	}
}
