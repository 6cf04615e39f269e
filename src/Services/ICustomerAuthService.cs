using ZalleZo.LocalApp.Models;
using System.Threading.Tasks;

namespace ZalleZo.LocalApp.Services
{
    /// <summary>
    ///  Interface for functions that handle interaction with the CustomerAuth configuration file.
    /// </summary>
    public interface ICustomerAuthService
    {
        /// <summary>
        /// The object deserialized from the CustomerAuth.json configuration file. Contains the Hostname and ApiKey fields used to make requests to the GSLocalAPI.
        /// </summary>
        CustomerAuthDocument CustomerAuthDocument { get; }
        
        /// <summary>
        /// Loads the CustomerAuth configuration file from the system using the specified customer ID.
        /// </summary>
        Task LoadCustomerAuthDoc(string customerId);
    }
}
