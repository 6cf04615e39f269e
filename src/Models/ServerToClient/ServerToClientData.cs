/*
 * Empty class with no members and no base type beyond object.
 */
namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class ServerToClientData
    {
    }
}
