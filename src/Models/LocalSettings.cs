/*
 * Settings persisted as JSON: remembered company id, target environment, and a port that defaults
 * to 5000.
 */
namespace ZalleZo.LocalApp.Models
{
    public class LocalSettings
    {
        public bool RememberCompanyId { get; set; }
        public string CompanyId { get; set; }
        public GSEnvironment Environment { get; set; }
        public int Port { get; set; } = 5000;
    }
}
