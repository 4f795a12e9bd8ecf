using System;
using System.IO;
using GalraVik.CloudMeadow.Serialization;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts on an empty world, with a seeded Random and a fresh data folder.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected SceneTest()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
            {
                UnityEngine.Object.Destroy(go);
            }

            SaveLoadMenu.Instance = null;
            UnityEngine.Random.InitState(7);
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid());
        }

        /// <summary>
        /// Runs frames until the condition holds, and fails where it never does.
        /// </summary>
        protected static void RunUntil(Func<bool> condition)
        {
            for (var frame = 0; frame < 3000 && !condition(); frame++)
            {
                Application.RunFrame(1.0f / 60);
            }

            Assert.True(condition());
        }

        public void Dispose()
        {
            if (Directory.Exists(Application.persistentDataPath))
            {
                Directory.Delete(Application.persistentDataPath, true);
            }
        }
    }
}
