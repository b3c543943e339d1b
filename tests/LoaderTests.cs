using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using com.garrarel.snowstorm.versioning.unity;
using com.garrarel.snowstorm.versioning.unity.loaders;
using com.garrarel.snowstorm.versioning.unity.loaders.scripts;
using UnityEngine;
using Xunit;

//One class, so that no two tests share the engine stand-in's frame loop at once.
public class LoaderTests : IDisposable
{
	private readonly string name = Guid.NewGuid().ToString("N");
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	private static string Load(string basePath, string path, int version, ushort retryCount = 0, float retryDelay = 0.25f, bool encrypt = true)
	{
		UnityJSONLoader<JSONLoadingScript> loader = new UnityJSONLoader<JSONLoadingScript>(basePath, new GameObject(), retryCount, retryDelay, true, encrypt);
		string text = null;
		bool answered = false;
		loader.Load(path, version, result => { text = result; answered = true; });
		// Ten seconds bounds the frame loop, so a loader that never answers fails the assertion
		// below instead of hanging the run.
		for (Stopwatch watch = Stopwatch.StartNew(); !answered && watch.Elapsed.TotalSeconds < 10; ) MonoBehaviour.RunFrame();
		loader.Dispose();
		Assert.True(answered);
		return text;
	}

	private string CachedFile(int version)
	{
		// Stripping the scheme gives the cache file on disk, which holds only while the cached URL
		// is an absolute file URL.
		return WwwCache.GetCachedUrl("file://" + Path.Combine(folder, name + ".json"), version).Substring("file:///".Length);
	}

	[Fact]
	public void ResourcesPathAnswersTheBundledText()
	{
		string resources = Path.Combine(AppContext.BaseDirectory, "Resources", name);
		Directory.CreateDirectory(Path.Combine(resources, "sub"));
		File.WriteAllText(Path.Combine(resources, "sub", "level.txt"), "{\"level\":1}");
		try
		{
			// The request names .json with a backslash while the bundled file is sub/level.txt,
			// and the request is expected to resolve to it.
			Assert.Equal("{\"level\":1}", Load(name, "sub\\level.json", 1));
			Assert.Null(Load(name, "missing.json", 1));
		}
		finally
		{
			Directory.Delete(resources, true);
		}
	}

	[Fact]
	public void WebUrlAnswersTheTextAndThenTheEncryptedCache()
	{
		string source = Path.Combine(folder, name + ".json");
		File.WriteAllText(source, "{\"web\":true}");
		Assert.Equal("{\"web\":true}", Load("file://" + folder, name + ".json", 1));
		Assert.DoesNotContain("web", Encoding.UTF8.GetString(File.ReadAllBytes(CachedFile(1))));

		string other = Directory.CreateDirectory(Path.Combine(folder, "other")).FullName;
		File.WriteAllText(Path.Combine(other, name + ".json"), "{\"other\":true}");
		// The same file name and version from another folder answers its own text, so the cache is
		// keyed on the whole URL.
		Assert.Equal("{\"other\":true}", Load("file://" + other, name + ".json", 1));

		// A cache cut to 20 bytes must not be served, so the source is read again.
		File.WriteAllBytes(CachedFile(1), File.ReadAllBytes(CachedFile(1))[..20]);
		Assert.Equal("{\"web\":true}", Load("file://" + folder, name + ".json", 1));

		File.Delete(source);
		// With the source gone, the answer comes from the cache rewritten by the previous load.
		Assert.Equal("{\"web\":true}", Load("file://" + folder, name + ".json", 1));
	}

	[Fact]
	public void UnencryptedCacheHoldsTheBytesAsLoaded()
	{
		byte[] content = Encoding.UTF8.GetBytes("{\"plain\":true}");
		File.WriteAllBytes(Path.Combine(folder, name + ".json"), content);
		Load("file://" + folder, name + ".json", 1, encrypt: false);
		Assert.Equal(content, File.ReadAllBytes(CachedFile(1)));
	}

	[Fact]
	public void NewVersionReplacesThePreviousCache()
	{
		string fileName = "file://" + Path.Combine(folder, name + ".json");
		WwwCache.WriteCache(fileName, 1, new byte[] { 1 }, false, false);
		WwwCache.WriteCache(fileName, 2, new byte[] { 2 }, false, false);
		Assert.False(WwwCache.HasFileCached(fileName, 1));
		Assert.True(WwwCache.HasFileCached(fileName, 2));

		WwwCache.WriteCache(fileName, 3, new byte[] { 3 }, false, true);
		string cached = CachedFile(3);
		File.Delete(cached);
		// Writes fail here, and a failed write must leave version 3 uncached. This needs a system
		// where /dev/full exists.
		File.CreateSymbolicLink(cached, "/dev/full"); //A full disk.
		WwwCache.WriteCache(fileName, 3, new byte[] { 3 }, false, true);
		Assert.False(WwwCache.HasFileCached(fileName, 3));
		Assert.Throws<InvalidOperationException>(() => WwwCache.GetCachedUrl(fileName, 3));
	}

	[Fact]
	public void MissingSourceAnswersNullAfterItsRetry()
	{
		Stopwatch watch = Stopwatch.StartNew();
		Assert.Null(Load("file://" + folder, name + ".json", 1, 1, 0.5f));
		// One retry with a 0.5 s delay means the null answer cannot arrive sooner.
		Assert.True(watch.Elapsed.TotalSeconds >= 0.5);
	}

	[Fact]
	public void ConstructorRefusesBadSettings()
	{
		Assert.Throws<ArgumentOutOfRangeException>(() => new UnityJSONLoader<JSONLoadingScript>("", new GameObject(), 0, 0f));
		Assert.Throws<ArgumentException>(() => new UnityJSONLoader<JSONLoadingScript>("", new GameObject(), 0, 0.25f, false, true));
	}
}
