using UnityEngine;

namespace GalraVik.CloudMeadow.Managers
{
    /// <summary>
    /// One object of each manager: instance and Instance are set in Awake.
    /// </summary>
    public abstract class Manager<T> : MonoBehaviour where T : Manager<T>
    {
        public static T instance;

        public static T Instance => instance;

        protected virtual bool DontDestroy => true;

        protected virtual void Awake()
        {
            instance = (T)this;

            if (DontDestroy)
            {
                DontDestroyOnLoad(gameObject);
            }
        }
    }

    public class LevelDescription : Manager<LevelDescription>
    {
        public bool SaveInLevel;

        protected override bool DontDestroy => false;
    }

    public class AssetManager : Manager<AssetManager>
    {
        public string combatBundleName = "combat";
        public string combatDirectory = "Combat/";

        private readonly System.Collections.Generic.Dictionary<string, Object> assets =
            new System.Collections.Generic.Dictionary<string, Object>();

        /// <summary>
        /// Loads directory + name through Resources and keeps it by name. The bundle and the extension
        /// name the file in a build with asset bundles.
        /// </summary>
        public T LoadAsset<T>(string bundle, string name, string directory, string extension) where T : Object
        {
            if (!assets.TryGetValue(name, out var asset))
            {
                asset = assets[name] = Resources.Load<T>(directory + name);
            }

            return (T)asset;
        }
    }

    [RequireComponent(typeof(AudioSource))]
    public class AudioManager : Manager<AudioManager>
    {
        public void ChangeMusicTo(Enum.Music music)
        {
            var source = GetComponent<AudioSource>();
            source.clip = Resources.Load<AudioClip>("Music/" + music);
            source.Play();
        }
    }

    public static class LoadingScreenManager
    {
        public static void LoadScene(string sceneName)
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        }
    }
}
