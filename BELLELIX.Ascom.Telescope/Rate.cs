/*
 * Holds one axis rate range as a COM-visible IRate object with settable Minimum and Maximum; the
 * constructor takes the minimum first, and Dispose releases nothing.
 */
using ASCOM.DeviceInterface;
using System.Runtime.InteropServices;

namespace BELLELIX.Ascom.Telescope
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ASCOM.DeviceInterface.IRate))]
    public sealed class Rate : IRate
    {
        public Rate(double minimum, double maximum)
        {
            Maximum = maximum;
            Minimum = minimum;
        }

        #region IRate Members

        public double Maximum { get; set; }

        public double Minimum { get; set; }

        public void Dispose()
        {
        }
        #endregion
    }
}
