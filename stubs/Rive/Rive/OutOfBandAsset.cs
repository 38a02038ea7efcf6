// Stand-in for Rive.OutOfBandAsset: asset bytes handed to a Rive file from outside.
using UnityEngine;

namespace Rive
{
    public class OutOfBandAsset : ScriptableObject
    {
        public byte[] Bytes { get; private set; }
        public bool IsLoaded { get; private set; }
        public static T Create<T>(byte[] bytes) where T : OutOfBandAsset
        {
            T asset = CreateInstance<T>();
            asset.Bytes = bytes;
            return asset;
        }
        public void Load() => IsLoaded = true;
    }
}
