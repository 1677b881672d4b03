/*
 * Implements the COM class factory that the local server registers. Each activation gets a fresh
 * TelescopeServer, returned as a raw interface pointer chosen by the requested IID, with the
 * outcome reported as an HRESULT integer and logged through Program.LogPublic.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using ASCOM.DeviceInterface;

namespace BELLELIX.Ascom.Telescope.LocalServer
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000001-0000-0000-C000-000000000046")]
    public interface IClassFactory
    {
        /// <summary>
        /// PreserveSig keeps the int as the returned HRESULT instead of turning failures into
        /// managed exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance(IntPtr pUnkOuter, [In] ref Guid riid, out IntPtr ppvObject);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int LockServer(bool fLock);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class TelescopeClassFactory : IClassFactory
    {
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
        /// <summary>
        /// Taken from the interface type's Guid attribute, so it matches what clients request for
        /// ITelescopeV3.
        /// </summary>
        private static readonly Guid IID_ITelescopeV3 = typeof(ITelescopeV3).GUID;

        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // A non-null outer unknown asks for aggregation, which is refused before anything is
            // created.
            if (pUnkOuter != IntPtr.Zero)
            {
                return CLASS_E_NOAGGREGATION;
            }

            try
            {
                Program.LogPublic("CreateInstance riid=" + riid.ToString("B"));

                // A new object is built on every call, even for an IID that is then rejected;
                // nothing is shared between activations.
                TelescopeServer obj = new TelescopeServer();

                if (riid == IID_ITelescopeV3)
                {
                    ppvObject = Marshal.GetComInterfaceForObject(obj, typeof(ITelescopeV3));
                    return 0;
                }

                if (riid == IID_IDispatch)
                {
                    ppvObject = Marshal.GetIDispatchForObject(obj);
                    return 0;
                }

                if (riid == IID_IUnknown)
                {
                    // Return the managed interface itself; COM will QueryInterface for IUnknown later.
                    ppvObject = Marshal.GetComInterfaceForObject(obj, typeof(ITelescopeV3));
                    return 0;
                }

                return E_NOINTERFACE;
            }
            catch (Exception ex)
            {
                Program.LogPublic("CreateInstance failed: " + ex.GetType().Name + ": " + ex.Message);
                // Every exception becomes its HRESULT so none crosses the COM boundary.
                return Marshal.GetHRForException(ex);
            }
        }

        /// <summary>
        /// Only logs and always returns success; process lifetime is driven by Program's idle
        /// timer, not by lock counts.
        /// </summary>
        public int LockServer(bool fLock)
        {
            try
            {
                Program.LogPublic("LockServer fLock=" + (fLock ? "1" : "0"));
            }
            catch
            {
            }

            return 0;
        }
    }
}
