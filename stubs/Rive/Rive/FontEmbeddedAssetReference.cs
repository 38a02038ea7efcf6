// Stand-in for Rive.FontEmbeddedAssetReference: a font a Rive file refers to (a font set on it is kept).
namespace Rive
{
    public class FontEmbeddedAssetReference : EmbeddedAssetReference
    {
        public FontOutOfBandAsset Font { get; private set; }
        public void SetFont(FontOutOfBandAsset font) => Font = font;
    }
}
