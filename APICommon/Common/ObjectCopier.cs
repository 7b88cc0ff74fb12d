/*
 * Makes deep copies by writing an object graph to memory with BinaryFormatter and reading it back.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace APICommon.Common
{
    /// <summary>
    /// Deep copies of [Serializable] objects.
    /// </summary>
    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            // Null returns default(T) without serializing anything.
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }
            // Every object in the graph must be [Serializable], or Serialize throws a
            // SerializationException.
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                // The stream is rewound so Deserialize reads from the start of what was just
                // written.
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
