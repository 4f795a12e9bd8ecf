/*
 * Tells BinaryFormatter how to write and rebuild Unity types that it cannot serialize on its own.
 * Color, Quaternion and Vector3 are stored as named float components and read back under the same
 * names. The GameObject, Texture2D and Transform surrogates write nothing and return the object
 * they are given, so fields of those types carry no data through a save. SaveLoad.AddSurrogates
 * registers all six on one SurrogateSelector.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

namespace GalraVik.CloudMeadow.Serialization
{
    #region Serializable Classes

    internal sealed class ColorSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate implementation

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // The r, g, b and a keys must match those read in SetObjectData; e.g. opaque red is
            // stored as 1, 0, 0, 1.
            var v = (Color)obj;
            
            info.AddValue("r", v.r);
            info.AddValue("g", v.g);
            info.AddValue("b", v.b);
            info.AddValue("a", v.a);
        }

        /// <summary>
        /// obj arrives boxed, and the cast unboxes a copy. That filled copy must be reassigned and
        /// returned for the formatter to use it.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            var v = (Color)obj;

            v.r = (float)info.GetValue("r", typeof(float));
            v.g = (float)info.GetValue("g", typeof(float));
            v.b = (float)info.GetValue("b", typeof(float));
            v.a = (float)info.GetValue("a", typeof(float));

            obj = v;

            return obj;
        }

        #endregion
    }

    internal sealed class GameObjectSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate implementation

        /// <summary>
        /// Adding no values means a GameObject is stored with no content.
        /// </summary>
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
        }

        /// <summary>
        /// Hands back the object the formatter passed in, with nothing restored into it.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return obj;
        }

        #endregion
    }

    internal sealed class QuaternionSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate implementation

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var quat = (Quaternion)obj;

            info.AddValue("x", quat.x);
            info.AddValue("y", quat.y);
            info.AddValue("z", quat.z);
            info.AddValue("w", quat.w);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            var quat = (Quaternion)obj;

            // Each GetValue result is cast from object to float. The names must match the keys
            // written in GetObjectData, including w.
            quat.x = (float)info.GetValue("x", typeof(float));
            quat.y = (float)info.GetValue("y", typeof(float));
            quat.z = (float)info.GetValue("z", typeof(float));
            quat.w = (float)info.GetValue("w", typeof(float));

            obj = quat;

            return obj;
        }

        #endregion
    }

    internal sealed class Texture2DSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate implementation

        /// <summary>
        /// Writes nothing, so Texture2D fields are kept out of the saved data.
        /// </summary>
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return obj;
        }

        #endregion
    }

    internal sealed class TransformSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate implementation

        /// <summary>
        /// Writes nothing, so Transform fields are kept out of the saved data.
        /// </summary>
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return obj;
        }

        #endregion
    }

    internal sealed class Vector3Surrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate implementation

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var v = (Vector3)obj;

            // A Vector3 (1, 2, 3) is stored as x=1, y=2, z=3.
            info.AddValue("x", v.x);
            info.AddValue("y", v.y);
            info.AddValue("z", v.z);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            var v = (Vector3)obj;

            v.x = (float)info.GetValue("x", typeof(float));
            v.y = (float)info.GetValue("y", typeof(float));
            v.z = (float)info.GetValue("z", typeof(float));

            obj = v;

            return obj;
        }

        #endregion
    }

    #endregion
}
