namespace Manager.Interfaces.Models
{
    /// <summary>
    /// An authorization policy and the permission claims that it requires.
    /// </summary>
    public class Policy
    {
        public string Name { get; set; }
        public string[] Claims { get; set; }
    }
}
