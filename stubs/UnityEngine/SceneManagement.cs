// Stand-in for the Unity engine: the UnityEngine.SceneManagement namespace (only has to exist).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
