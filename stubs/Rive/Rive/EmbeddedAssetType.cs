// Stand-in for Rive.EmbeddedAssetType: kinds of embedded assets.
namespace Rive
{
    public enum EmbeddedAssetType { Font, Image, Audio }
}
