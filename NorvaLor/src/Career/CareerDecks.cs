using UnityEngine;
using NorvaLor.Brands;

namespace NorvaLor.Career
{
    /// <summary>The seven trick decks of Placeholder\Trick Decks, captured to
    /// textures (capture-decks.js) and shipped with the build — a Unity player
    /// build cannot read art from outside itself. Also resolves
    /// "design:&lt;id&gt;" and "brand:&lt;id&gt;" words.</summary>
    [CreateAssetMenu(menuName = "NorvaLor/Career Decks")]
    public sealed class CareerDecks : ScriptableObject
    {
        public const string ResourcePath = "CareerDecks";
        static CareerDecks loaded; static bool tried;

        public static Texture2D Picture(string word)
        {
            // "design:<id>" is your ride brand's own deck (Brands.Designs);
            // "brand:<id>" is a branded run's deck (BrandData).
            if (word != null && word.StartsWith("design:", System.StringComparison.Ordinal))
            {
                return Designs.DeckPicture(word);
            }
            if (word != null && word.StartsWith("brand:", System.StringComparison.Ordinal))
            {
                return BrandData.DeckPicture(word);
            }
            if (!tried)
            {
                // Set before loading, so a missing asset is looked up only once and a null result
                // stays null afterwards.
                tried = true;
                loaded = Resources.Load<CareerDecks>(ResourcePath);
            }
            if (loaded == null || word == null) { return null; }
            int i = System.Array.IndexOf(CareerBook.Decks, word);
            // decks runs parallel to CareerBook.Decks, so index i is the texture for Decks[i]. An
            // unlisted word, or an array shorter than Decks, gives null.
            return i < 0 || i >= loaded.decks.Length ? null : loaded.decks[i];
        }

        public Texture2D[] decks = new Texture2D[0];
    }
}
