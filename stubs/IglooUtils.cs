// Stand-in for the Snowstorm.IglooUtils library, which can't be had here: its resource loading wrapper,
// handing on to the engine's Resources.Load.
namespace Snowstorm.IglooUtils.Resources
{
	public static class IglooResourceLoadingWrapper
	{
		public static T Load<T>(string path) where T : UnityEngine.Object
		{
			return UnityEngine.Resources.Load<T>(path);
		}
	}
}
