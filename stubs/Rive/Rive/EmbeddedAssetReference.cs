// Stand-in for Rive.EmbeddedAssetReference: an asset a Rive file refers to.
namespace Rive
{
    public class EmbeddedAssetReference
    {
    }
}
