// Stand-in for Zorro.Core (Zorro.Core, Zorro.Core.Serizalization), not the library itself: the
// singleton asset and binary serialization that the plug-in calls.
using System.IO;

namespace Zorro.Core
{
    public abstract class SingletonAsset<T> where T : SingletonAsset<T>, new()
    {
        static T _instance;
        public static T Instance { get { return _instance ?? (_instance = new T()); } }
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                value.Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
