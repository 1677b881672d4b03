/*
 * Holds the tracking rates the driver offers, as TelescopeServer.TrackingRates builds them, as a
 * COM-visible ITrackingRates; the indexer counts from 1, as COM collections do, and Dispose
 * releases nothing.
 */
using System.Collections;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;

namespace BELLELIX.Ascom.Telescope
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ITrackingRates))]
    public sealed class TrackingRatesCollection : ITrackingRates
    {
        private readonly DriveRates[] _rates;

        public TrackingRatesCollection(DriveRates[] rates)
        {
            _rates = rates;
        }

        #region ITrackingRates Members

        public int Count => _rates.Length;

        public DriveRates this[int index] => _rates[index - 1];

        public IEnumerator GetEnumerator()
        {
            return _rates.GetEnumerator();
        }

        public void Dispose()
        {
        }
        #endregion
    }
}
