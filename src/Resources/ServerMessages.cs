/*
 * An empty class whose full name is the resource base name that FileLogger loads.
 */
namespace TALDANIX.Check.Server.Resources
{
    public class ServerMessages
    {
    }
}
