/*
 * Represents two single-byte settings, modulation then channel width, as a fixed 2-byte element;
 * parsing reads bytes iStart and iStart+1 and ToBytes returns them in the same order, so a parsed
 * item round-trips unchanged.
 */
using App.Resources;
using CommandArguments;

namespace App.Pipes
{
    public class ModulationItem : Element
    {
        #region Member Variable

        private byte _modulation;
        private byte _channelWidth;

        #endregion

        #region Public

        public ModulationItem(byte modulation, byte channelWidth)
        {
            _modulation = modulation;
            _channelWidth = channelWidth;
        }

        public ModulationItem(byte[] byteArray, int iStart)
        {
            _modulation = byteArray[iStart];
            _channelWidth = byteArray[iStart + 1];
        }

        public override int Size
        {
            get { return 2; }
        }

        public override string Describe
        {
            // Both values are shown as plain decimal numbers after their labels.
            get { return StringTable.GetString2646() + _modulation.ToString() + StringTable.GetString2647() + _channelWidth.ToString(); }
        }

        // return byte stream
        public override byte[] ToBytes
        {
            get { return new byte[] { _modulation, _channelWidth }; }
        }

        #endregion
    }
}
