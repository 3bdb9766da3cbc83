/*
 * Chooses a transport-file handler from a file's extension, compared case-insensitively: .cfg
 * gives an NMS config handler and .csf a channel-list handler.
 */
using System;
using System.IO;

using Norvinia.Serialization;

namespace Norvinia.Data.Nms1
{
    public static class TranspFileHandlerFactory
    {
            /// <summary>
        /// Gets the file handler depending on the ext. of the file 
        /// </summary>
        public static ITranspFileInterface GetTranspFileHandler(string fileName, bool isEncrypted)
        {
            string ext = Path.GetExtension(fileName);
            ITranspFileInterface fhandler = null;
            // Any other extension, including the empty one returned for a name without an
            // extension, throws; the chosen handler then gets the file name and encryption flag.
            switch (ext.ToLower())
            {
                case ".cfg":
                    fhandler = new NmsTransportFileHandler();
                    fhandler.FileType = ITranspFileInterface.TranspFileType.Config;
                    break;
                case ".csf":
                    fhandler = new ChannelListFileHandler();
                    fhandler.FileType = ITranspFileInterface.TranspFileType.ChannelList;
                    break;
                default:
                    throw new Exception("Not supported file format: " + ext);
            }
            fhandler.TransportFileName = fileName;
            fhandler.IsEncrypted = isEncrypted;
            return fhandler;
        }
    }
}
