namespace Core.Models
{
    /// <summary>
    /// The values of a product's uninstall key.
    /// </summary>
    public class InstallationInfo
    {
        public string DisplayName { get; set; }

        public string InstallLocation { get; set; }
    }
}
