/*
 * Fetches a customer's auth document as JSON from the info URL and keeps the parsed result in
 * CustomerAuthDocument, which stays null until a load succeeds.
 */
using ZalleZo.LocalApp.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    public class CustomerAuthService : ICustomerAuthService
    {
        private readonly ILocalSettingsService localSettingsService;
        private readonly HttpClient httpClient;
        public CustomerAuthDocument? CustomerAuthDocument { get; private set; }

        public CustomerAuthService(ILocalSettingsService localSettingsService)
        {
            httpClient = new HttpClient();
            // Every request from this shared client carries a fixed User-Agent header.
            httpClient.DefaultRequestHeaders.Add("User-Agent", "GS Local App");
            this.localSettingsService = localSettingsService;
        }

        public async Task LoadCustomerAuthDoc(string customerId)
        {
            var docString = await httpClient.GetStringAsync($"{localSettingsService.GetInfoURL()}/{customerId}.json");
            var doc = StringUtils.JsonParse<CustomerAuthDocument>(docString);
            // A body that parses to null is treated as an unknown customer; a failed request
            // throws before the property is touched, so the previous document stays.
            if (doc is null)
            {
                throw new KeyNotFoundException();
            }
            CustomerAuthDocument = doc;
        }
    }
}
