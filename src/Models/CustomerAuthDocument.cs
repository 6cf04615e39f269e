/*
 * Per-customer auth settings parsed from JSON: client id, issuer, logout URL and URL prefix.
 */
namespace ZalleZo.LocalApp.Models
{
    public class CustomerAuthDocument
    {
        public string ClientId { get; set; }
        public string Issuer { get; set; }
        public string LogoutUrl { get; set; }
        public string UrlPrefix { get; set; }
    }
}
