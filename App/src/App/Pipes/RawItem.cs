/*
 * Keeps an uninterpreted byte sequence as an element by copying every byte from iStart to the end
 * of the source array; Size and ToBytes reflect that copy.
 */
using CommandArguments;
using System;
using System.Collections.Generic;

namespace App.Pipes
{
    public class RawItem : Element
    {
        #region Member Variable

        protected List<byte> _byteList = new List<byte>();

        #endregion

        #region Public

        public RawItem(byte[] byteArray, int iStart)
        {
            for (int i = iStart; i < byteArray.Length; i++)
            {
                _byteList.Add(byteArray[i]);
            }
        }

        // return byte count
        public override int Size
        {
            get { return _byteList.Count; }
        }

        // return a string presented byte stream.
        public override string Describe
        {
            // BitConverter.ToString writes hyphen-separated hex pairs, so {0x01, 0xAB} gives
            // "Data=0x01-AB" and an empty list gives "Data=0x".
            get { return $"Data=0x{BitConverter.ToString(_byteList.ToArray())}"; }
        }

        // return byte stream
        public override byte[] ToBytes
        {
            get { return _byteList.ToArray(); }
        }

        #endregion
    }
}
