namespace lorrira.Utils.Graphics
{
    /// <summary>
    /// Colour effect applied to the tiles and the preview. The name also goes into database file
    /// names, so each effect has exactly one name.
    /// </summary>
    public enum ColorEffects { None, BlackWhite, Sepia }
}
