using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GalraVik.CloudMeadow.Serialization
{
    /// <summary>
    /// Lets a save file name only the types that a save game holds: the game's own, those with a
    /// surrogate, primitives, strings and enums, and arrays, lists and dictionaries of those. Any
    /// other type stops the load.
    /// </summary>
    internal sealed class SaveGameBinder : SerializationBinder
    {
        private static readonly Type[] Collections =
        {
            typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>),
            Type.GetType("System.Collections.Generic.GenericEqualityComparer`1")
        };

        private readonly ISurrogateSelector surrogates;

        public SaveGameBinder(ISurrogateSelector surrogates)
        {
            this.surrogates = surrogates;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = Type.GetType(typeName + ", " + assemblyName, true);

            if(!IsSaved(type))
            {
                throw new SerializationException("A save game does not hold " + type);
            }

            return type;
        }

        private bool IsSaved(Type type)
        {
            if(type.IsArray)
            {
                return IsSaved(type.GetElementType());
            }

            if(type.IsGenericType)
            {
                return Collections.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsSaved);
            }

            return type.Assembly == typeof(SaveGame).Assembly || type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(object)
                   || surrogates.GetSurrogate(type, new StreamingContext(StreamingContextStates.All), out _) != null;
        }
    }
}
