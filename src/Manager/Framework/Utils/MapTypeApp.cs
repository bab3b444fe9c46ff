namespace Manager.Framework.Utils
{
    /// <summary>
    /// The kind of map that a map section shows.
    /// </summary>
    public enum MapTypeApp
    {
        hybrid
    }
}
