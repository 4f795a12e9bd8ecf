/*
 * Saves and restores scene objects by reflection. SaveLoadMenu.SaveGame gathers active objects
 * carrying an ObjectIdentifier, lets them prepare through OnSerialize, and packs their transform,
 * active flag, parent id and the fields of their direct MonoBehaviour components into a SaveGame.
 * SaveLoad writes this with BinaryFormatter, plus a json file holding version and player position.
 * LoadGame reads both back, rejects incompatible versions, instantiates each object from the
 * Resources prefab named by prefabName, restores fields, re-parents by id and finally sends
 * OnDeserialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using GalraVik.CloudMeadow.Managers;
using GalraVik.Common;

namespace GalraVik.CloudMeadow.Serialization
{
    /// <summary>
    /// Any field carrying this attribute is skipped by PackComponent, so after loading it keeps the
    /// value from the prefab.
    /// </summary>
    public class DontSaveField : Attribute { }

    [Serializable]
    public class ObjectComponent
    {
        /// <summary>
        /// Holds the type name from Type.ToString. UnpackComponents looks the component up and
        /// creates it by this name.
        /// </summary>
        public string componentName;
        /// <summary>
        /// Maps field name to the value read by reflection. BinaryFormatter writes these values, so
        /// each must be serializable or covered by a surrogate.
        /// </summary>
        public Dictionary<string, object> fields;
    }

    [Serializable]
    public class SaveGame
    {
        public string savegameName = string.Empty;
        public List<SceneObject> sceneObjects = new List<SceneObject>();

        public SaveGame()
        {
            savegameName = "New SaveGame";
        }

        public SaveGame(string s, List<SceneObject> list)
        {
            savegameName = s;
            sceneObjects = list;
        }
    }

    [Serializable]
    public class SceneObject
    {
        /// <summary>
        /// prefabName is the key into SaveLoadMenu.prefabDictionary when the object is rebuilt.
        /// </summary>
        public string name, prefabName;
        /// <summary>
        /// idParent is null when the parent has no ObjectIdentifier. LoadGame matches it against
        /// the other objects' id.
        /// </summary>
        public string id, idParent;
        public bool active;

        /// <summary>
        /// position and rotation are world values; localScale is local.
        /// </summary>
        public Vector3 position, localScale;
        public Quaternion rotation;
        public List<ObjectComponent> objectComponents = new List<ObjectComponent>();
    }

    public class ObjectIdentifier : MonoBehaviour
    {
        public string prefabName;
        public string id;
        public string idParent;
        public bool dontSave;

        /// <summary>
        /// Gives this object a fresh GUID, so calling it again changes the id that any child
        /// already points at.
        /// </summary>
        public void SetID()
        {
            id = Guid.NewGuid().ToString();
            
            CheckForRelatives();
        }

        /// <summary>
        /// Runs only for objects that have a parent, so a root object leaves its children alone.
        /// Otherwise each direct child with an ObjectIdentifier gets idParent set to this id and
        /// then a new id of its own, which repeats down the hierarchy.
        /// </summary>
        private void CheckForRelatives()
        {
            if(transform.parent == null)
            {
                idParent = null;
            }
            else
            {
                var OIs = GetComponentsInChildren<ObjectIdentifier>();

                foreach(var g in OIs)
                {
                    if(g.transform.parent == this.transform)
                    {
                        g.idParent = this.id;
                        g.SetID();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Written to the json file with JsonUtility, which serializes these public fields. Load
    /// compares Version against GameManager.CompadiableVersions.
    /// </summary>
    public struct Data
    {
        public string Version;
        public Vector3 Position;

        public Data(string ver, Vector3 pos)
        {
            Version  = ver;
            Position = pos;
        }
    }

    public static class SaveLoad
    {
        /// <summary>
        /// SaveLoadMenu.SaveGame reassigns this to its own SavePath, which names the same folder.
        /// </summary>
        public static string SaveGamePath = Application.persistentDataPath + "/Dungeon Data/";

        public static void Save(SaveGame saveGame)
        {
            var b = new BinaryFormatter();
            var ss = new SurrogateSelector();

            AddSurrogates(ref ss);
            b.SurrogateSelector = ss;

            CheckPath(SaveGamePath);

            // The json file and the .sav file share the save name, e.g. "Dungeon 2" gives "Dungeon
            // 2.json" and "Dungeon 2.sav". Load looks for both under these names.
            var jsonPath = SaveGamePath + saveGame.savegameName + ".json";

            using var jsonStream = File.CreateText(jsonPath);

            // Requires GameManager.Instance.Player. The player position is stored here rather than
            // in the binary data, and Load hands it to GameManager.Status.PlayerLocation.
            string versionData = JsonUtility.ToJson(new Data(GameManager.Version, GameManager.Instance.Player.transform.position));

            jsonStream.Write(versionData.Crypt());

            jsonStream.Close();

            using var file = File.Create(SaveGamePath + saveGame.savegameName + ".sav");

            b.Serialize(file, saveGame);
            file.Close();
            Debug.Log("Saved Game: " + saveGame.savegameName);
        }

        /// <summary>
        /// Returns null when the .sav file is missing or the version check fails. With no .json
        /// file, the version check is skipped and the .sav is read anyway.
        /// </summary>
        public static SaveGame Load(string gameToLoad)
        {
            if(File.Exists(SaveGamePath + gameToLoad + ".sav"))
            {
                var b = new BinaryFormatter();
                var ss = new SurrogateSelector();

                AddSurrogates(ref ss);
                b.SurrogateSelector = ss;
                b.Binder = new SaveGameBinder(ss);

                if(File.Exists(SaveGamePath + gameToLoad + ".json"))
                {
                    var jsonPath = SaveGamePath + gameToLoad + ".json";

                    using(StreamReader r = File.OpenText(jsonPath))
                    {
                        var data = JsonUtility.FromJson<Data>(r.ReadToEnd().Derypt());

                        if(GameManager.CompadiableVersions.Contains(data.Version))
                        {
                            GameManager.Status.PlayerLocation = new SerializableVector3(data.Position);
                        }
                        else
                        {
                            // An incompatible version removes the whole save folder and everything
                            // in it, not only this save, before returning null. The reader is
                            // closed first so its file can be deleted.
                            r.Close();
                            Directory.Delete(SaveGamePath, true);

                            return null;
                        }
                    }
                }

                using var file = File.Open(SaveGamePath + gameToLoad + ".sav", FileMode.Open);
                var sg = (SaveGame)b.Deserialize(file);

                file.Close();
                Debug.Log("Loaded Game: " + sg.savegameName);

                return sg;
            }
            else
            {
                Debug.Log(gameToLoad + " does not exist!");

                return null;
            }
        }

        /// <summary>
        /// Save and Load both build their selector here, so writing and reading use the same
        /// surrogates. StreamingContextStates.All applies them in every context.
        /// </summary>
        private static void AddSurrogates(ref SurrogateSelector ss)
        {
            ss.AddSurrogate(typeof(Vector3), new StreamingContext(StreamingContextStates.All), new Vector3Surrogate());
            ss.AddSurrogate(typeof(Texture2D), new StreamingContext(StreamingContextStates.All), new Texture2DSurrogate());
            ss.AddSurrogate(typeof(Color), new StreamingContext(StreamingContextStates.All), new ColorSurrogate());
            ss.AddSurrogate(typeof(GameObject), new StreamingContext(StreamingContextStates.All), new GameObjectSurrogate());
            ss.AddSurrogate(typeof(Transform), new StreamingContext(StreamingContextStates.All), new TransformSurrogate());
            ss.AddSurrogate(typeof(Quaternion), new StreamingContext(StreamingContextStates.All), new QuaternionSurrogate());
        }

        /// <summary>
        /// Failures are logged and swallowed, so Save goes on to create its files even if the
        /// folder could not be made.
        /// </summary>
        private static void CheckPath(string path)
        {
            try
            {
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch(Exception exception)
            {
                Debug.Log("The process failed: " + exception);
            }
        }
    }

    public class SaveLoadMenu : MonoBehaviour
    {
        public static SaveLoadMenu Instance;

        public string SavePath { get { return Application.persistentDataPath + "/Dungeon Data/"; } }

        public Dictionary<string, GameObject> prefabDictionary;

        /// <summary>
        /// The first instance becomes the persistent singleton, and a later one destroys its own
        /// GameObject. Destroy takes effect later in the frame, so the rest of Start still runs on
        /// the duplicate.
        /// </summary>
        public void Start()
        {
            if(Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if(Instance != this)
            {
                Destroy(gameObject);
            }

            prefabDictionary = new Dictionary<string, GameObject>();

            // Loads every GameObject under any Resources folder, but only prefabs with an
            // ObjectIdentifier can be rebuilt. Two such prefabs with the same name make Add throw.
            var prefabs = Resources.LoadAll<GameObject>(string.Empty);

            foreach(GameObject g in prefabs)
            {
                if(g.GetComponent<ObjectIdentifier>())
                {
                    prefabDictionary.Add(g.name, g);
                }
            }
        }

        IEnumerator wait(float time)
        {
            yield return new WaitForSeconds(time);
        }

        /// <summary>
        /// floor is formatted into the name, e.g. 3 gives "Dungeon 3.sav". Only the .sav file is
        /// removed.
        /// </summary>
        public void DeleteSave(float floor)
        {
            File.Delete(SavePath + "Dungeon " + floor  + ".sav");
        }

        public bool SaveExists(float floor)
        {
            return File.Exists(SavePath + "Dungeon " + floor  + ".sav");
        }

        public void SaveGame(float floor)
        {
            SaveGame("Dungeon " + floor);
        }

        /// <summary>
        /// Builds a depth-first list of all descendants of a, not a itself: if a has child b, which
        /// has child c, the result is b, c.
        /// </summary>
        private List<GameObject> CountChildren(Transform a)
        {
            var go = new List<GameObject>();

            foreach(Transform t in a)
            {
                go.Add(t.gameObject);
                go.AddRange(CountChildren(t));
            }
            return go;
        }

        public void SaveGame(string saveGameName)
        {
            if(string.IsNullOrEmpty(saveGameName))
            {
                Debug.Log("SaveGameName is null or empty!");

                return;
            }

            SaveLoad.SaveGamePath = this.SavePath;

            var sg = new SaveGame();
            sg.savegameName = saveGameName;

            var saveList = new List<GameObject>();
            // FindObjectsOfType returns only active objects, so inactive ones are not saved.
            var objects = FindObjectsOfType(typeof(ObjectIdentifier)) as ObjectIdentifier[];

            foreach(ObjectIdentifier oi in objects)
            {
                if(oi.dontSave)
                {
                    Debug.Log("GameObject " + oi.gameObject.name + " is set to dontSave = true, continuing loop.");

                    continue;
                }
                else if(string.IsNullOrEmpty(oi.id))
                {
                    // Ids are assigned for all objects before any packing. SetID can renew child
                    // ids, and PackGameObject reads each parent's current id.
                    oi.SetID();
                }

                saveList.Add(oi.gameObject);
            }

            foreach(var gameObject in saveList)
            {
                // Every object gets OnSerialize before any is packed, so all prepared state is in
                // place when packing reads it. Objects without the method are ignored.
                gameObject.SendMessage("OnSerialize", SendMessageOptions.DontRequireReceiver);
            }

            foreach(var g in saveList)
            {
                sg.sceneObjects.Add(PackGameObject(g));
            }

            SaveLoad.Save(sg);
        }

        public void LoadGame(float floor)
        {
            LoadGame("Dungeon " + floor);
        }

        public void LoadGame(string saveGameName)
        {
            var sg = SaveLoad.Load(saveGameName);

            if(sg == null)
            {
                return;
            }

            // UnpackGameObject returns null for unknown prefabs. Those objects are left out of
            // this list and so also out of re-parenting.
            var unpackGOList = new List<GameObject>();

            foreach(SceneObject so in sg.sceneObjects)
            {
                if(so != null)
                {
                    var GO = UnpackGameObject(so);

                    if(GO != null)
                    {
                        unpackGOList.Add(GO);
                    }
                }
            }

            // Parenting waits until every object exists, since a child can come before its parent
            // in the list. Each object scans the whole list, so n objects cost n² comparisons, and
            // an idParent with no match leaves the object at the root. Assigning transform.parent
            // keeps the world position, which matches the world position that was saved.
            foreach(GameObject g in unpackGOList)
            {
                var OI = g.GetComponent<ObjectIdentifier>();

                if(!string.IsNullOrEmpty(OI.idParent))
                {
                    foreach(GameObject j in unpackGOList)
                    {
                        if(j.GetComponent<ObjectIdentifier>().id == OI.idParent)
                        {
                            g.transform.parent = j.transform;
                        }
                    }
                }
            }

            // OnDeserialize comes last, after fields and parents are restored.
            foreach(var go in unpackGOList)
            {
                go.SendMessage("OnDeserialize", SendMessageOptions.DontRequireReceiver);
            }
        }

        /// <summary>
        /// Destroys every active GameObject except those tagged DontDestroy. The destruction
        /// completes later in the frame.
        /// </summary>
        public static void ClearScene()
        {
            var sceneObjects = FindObjectsOfType(typeof(GameObject));

            foreach(GameObject go in sceneObjects)
            {
                if(go.CompareTag("DontDestroy"))
                {
                    Debug.Log("Keeping GameObject in the scene: " + go.name);

                    continue;
                }

                Destroy(go);
            }
        }

        public SceneObject PackGameObject(GameObject go)
        {
            var OI = go.GetComponent<ObjectIdentifier>();
            
            var so = new SceneObject();
            so.name = go.name;
            so.prefabName = OI.prefabName;
            so.id = OI.id;
            if(go.transform.parent != null && go.transform.parent.GetComponent<ObjectIdentifier>())
            {
                so.idParent = go.transform.parent.GetComponent<ObjectIdentifier>().id;
            }
            else
            {
                so.idParent = null;
            }

            // Only components whose direct base class is MonoBehaviour are packed. A script
            // deriving from another script class, and Unity's own components, are skipped.
            var baseTypeWhitelist = new List<string>
            {
                "UnityEngine.MonoBehaviour"
            };

            var components = new List<object>();

            var objects = go.GetComponents<Component>();

            foreach(var g in objects)
            {
                if(baseTypeWhitelist.Contains(g.GetType().BaseType.FullName))
                {
                    components.Add(g);
                }
            }

            foreach(var g in components)
            {
                var pc = PackComponent(g);

                if(pc != null)
                {
                    so.objectComponents.Add(pc);
                }
            }

            // World position and rotation are stored because UnpackGameObject instantiates with
            // them. activeSelf is the object's own flag, not its state in the hierarchy.
            so.position   = go.transform.position;
            so.localScale = go.transform.localScale;
            so.rotation   = go.transform.rotation;
            so.active     = go.activeSelf;

            return so;
        }

        public ObjectComponent PackComponent(object component)
        {
            var oc = new ObjectComponent
            {
                fields = new Dictionary<string, object>()
            };

            var t = component.GetType();
            // Reads public and non-public instance fields by reflection.
            var fieldInfo = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

            oc.componentName = t.ToString();

            // ToString gives the namespace-qualified name, so this matches only a Merchant type
            // declared outside any namespace. Such components are not saved.
            if(t.ToString() == "Merchant")
            {
                return null;
            }

            foreach(var i in fieldInfo)
            {
                if(i == null)
                {
                    continue;
                }

                // Fields whose type is not marked serializable are skipped. For collections, the
                // element type reported by TypeSystem must be serializable too.
                if(!i.FieldType.IsSerializable)
                {
                    continue;
                }

                if(TypeSystem.IsEnumerableType(i.FieldType) || TypeSystem.IsCollectionType(i.FieldType))
                {
                    var ItemType = TypeSystem.GetElementType(i.FieldType);

                    if(!ItemType.IsSerializable)
                    {
                        continue;
                    }
                }

                var attributes = i.GetCustomAttributes(typeof(DontSaveField), true);
                bool doNotSave = false;

                foreach(var a in attributes)
                {
                    if(a.GetType() == typeof(DontSaveField))
                    {
                        doNotSave = true;
                        break;
                    }
                }

                if(doNotSave)
                {
                    continue;
                }

                // Each field's value at save time is stored as read, and BinaryFormatter writes it
                // later in SaveLoad.Save.
                oc.fields.Add(i.Name, i.GetValue(component));
            }

            return oc;
        }

        /// <summary>
        /// Returns null when no prefab is registered under prefabName. Otherwise it instantiates
        /// the prefab at the saved world position and rotation, restores fields, then writes the
        /// saved ids back.
        /// </summary>
        public GameObject UnpackGameObject(SceneObject sceneObject)
        {
            if(!prefabDictionary.ContainsKey(sceneObject.prefabName))
            {
                Debug.Log("Can't find key " + sceneObject.prefabName + " in SaveLoadMenu.prefabDictionary!");

                return null;
            }

            GameObject go = GameObject.Instantiate(prefabDictionary[sceneObject.prefabName], sceneObject.position, sceneObject.rotation);

            go.name = sceneObject.name;
            go.transform.localScale = sceneObject.localScale;
            go.SetActive(sceneObject.active);

            // The steps below rely on an ObjectIdentifier being present.
            if(!go.GetComponent<ObjectIdentifier>())
            {
                go.AddComponent<ObjectIdentifier>();
            }

            UnpackComponents(ref go, sceneObject);

            // Ids are set after UnpackComponents, so they override any id values restored with the
            // ObjectIdentifier's own fields.
            var OI = go.GetComponent<ObjectIdentifier>();

            OI.id       = sceneObject.id;
            OI.idParent = sceneObject.idParent;

            var OIs = go.GetComponentsInChildren<ObjectIdentifier>();

            // Child objects from the prefab that carry an ObjectIdentifier but no id are
            // destroyed. Saved children are rebuilt as their own SceneObjects and attached in
            // LoadGame.
            foreach(var g in OIs)
            {
                if(g.transform != go.transform && string.IsNullOrEmpty(g.id))
                {
                    GameObject.Destroy(g.gameObject);
                }
            }

            return go;
        }

        public void UnpackComponents(ref GameObject go, SceneObject sceneObject)
        {
            foreach(ObjectComponent oc in sceneObject.objectComponents)
            {
                // GetComponent by string uses the stored type name. When the component is absent,
                // Type.GetType must resolve that name, which it can do only for types in the
                // calling assembly or mscorlib unless the name is assembly-qualified.
                if(!go.GetComponent(oc.componentName))
                {
                    var type = Type.GetType(oc.componentName);

                    go.AddComponent(type);
                }

                var component = go.GetComponent(oc.componentName);

                var t = component.GetType();

                foreach(var kvp in oc.fields)
                {
                    var info = t.GetField(kvp.Key, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetField);

                    // Saved names that no longer match a field are skipped, so such fields keep
                    // their prefab values.
                    if(info != null)
                    {
                        info.SetValue(component, kvp.Value);
                    }
                }
            }
        }

    }
}
