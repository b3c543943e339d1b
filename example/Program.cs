using System;
using System.Threading;
using com.garrarel.snowstorm.versioning.unity.loaders;
using com.garrarel.snowstorm.versioning.unity.loaders.scripts;
using UnityEngine;

//Does the engine's part: creates the GameObject, calls the loader and runs frames until it answers.
public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length != 3)
		{
			Console.Error.WriteLine("Usage: Example BASE_PATH FILE_PATH VERSION");
			return 2;
		}

		string text = null;
		bool answered = false;
		UnityJSONLoader<JSONLoadingScript> loader = new UnityJSONLoader<JSONLoadingScript>(args[0], new GameObject(), 2);
		// The callback sets answered even when the text is null, so the loop below ends on failure
		// as well as success.
		loader.Load(args[1], int.Parse(args[2]), result => { text = result; answered = true; });
		// There is no time limit, so this waits as long as the loader takes, including both
		// retries.
		while (!answered)
		{
			MonoBehaviour.RunFrame();
			Thread.Sleep(10);
		}
		loader.Dispose();

		if (text == null)
		{
			Console.Error.WriteLine("Could not load '{0}'.", args[1]);
			return 1;
		}
		Console.WriteLine(text);
		return 0;
	}
}
