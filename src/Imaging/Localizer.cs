namespace Imaging
{
    /// <summary>
    /// Gives the text for a key in the user's language. The translation table is absent, so the
    /// key itself is the text.
    /// </summary>
    public static class Localizer
    {
        public static string Translate(string key)
        {
            return key;
        }
    }
}
