/*
 * The object the local server puts into the running object table under the server's class ID.
 * The in-process driver finds it there and calls CreateTelescopeServer to get a server-side
 * telescope of its own: each call returns a new TelescopeServer, and all of them share the one
 * mount connection of this process.
 */
using System.Runtime.InteropServices;
using BELLELIX.Ascom.Telescope;

namespace ASCOM.BELLELIX.Def
{
    [ComVisible(true)]
    [Guid("99c418fb-94f9-4c57-89c6-1d45382c4f51")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ServerActivator : IMXHDServerActivator
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public object CreateTelescopeServer()
        {
            return new TelescopeServer();
        }
    }
}
