// Stand-in for Rive.FontOutOfBandAsset: a font handed to a Rive file from outside.
namespace Rive
{
    public class FontOutOfBandAsset : OutOfBandAsset
    {
    }
}
