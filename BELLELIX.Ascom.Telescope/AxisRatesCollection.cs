/*
 * Holds the rate ranges of one axis, as TelescopeServer.AxisRates builds them, as a COM-visible
 * IAxisRates; the indexer counts from 1, as COM collections do, and Dispose releases nothing.
 */
using System.Collections;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;

namespace BELLELIX.Ascom.Telescope
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IAxisRates))]
    public sealed class AxisRatesCollection : IAxisRates
    {
        private readonly IRate[] _rates;

        public AxisRatesCollection(IRate[] rates)
        {
            _rates = rates;
        }

        #region IAxisRates Members

        public int Count => _rates.Length;

        public IRate this[int index] => _rates[index - 1];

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
