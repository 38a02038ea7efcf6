// Stand-in for Rive.EmbeddedAssetReference: an asset a Rive file refers to.
namespace Rive
{
    public class EmbeddedAssetReference
    {
        public string Name { get; internal set; }
        public uint Id { get; internal set; }
        public EmbeddedAssetType AssetType { get; internal set; }
        public uint EmbeddededBytesSize { get; internal set; }
    }
}
