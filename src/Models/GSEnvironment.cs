/*
 * Defines an enum with three environment values: Prod, Dev and Local.
 */
using System.Text.Json.Serialization;

namespace ZalleZo.LocalApp.Models
{
    public enum GSEnvironment
    {
        Prod,
        Dev,
        Local
    }
}
