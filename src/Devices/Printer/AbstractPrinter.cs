/*
 * Holds printer responses in a dictionary keyed by a ushort command number. Adding a key that
 * already exists and removing a key that is absent are both logged and ignored, and any other
 * failure during removal is rethrown as DeviceException. AbstractPrinter and
 * AbstractPrinterResponse have only empty constructors.
 */
using System;
using System.Collections.Generic;
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices.Printer
{
    public class AbstractPrinter
    {
        public AbstractPrinter()
        { }
    }

    public class AbstractPrinterResponseCollection
    {
        private static ILog logger = LogManager.GetLogger(typeof(AbstractPrinterResponseCollection));

        private Dictionary<ushort, AbstractPrinterResponse> printerResponses = new Dictionary<ushort, AbstractPrinterResponse>();

        public AbstractPrinterResponseCollection()
        { }

        /// <summary>
        /// Returns the live dictionary, so changes made through it skip the duplicate check in
        /// AddResponse.
        /// </summary>
        public Dictionary<ushort, AbstractPrinterResponse> PrinterResponses
        {
            get { return printerResponses; }
        }

        /// <summary>
        /// On a duplicate key the response already stored is kept, and the new one is dropped with
        /// a warning.
        /// </summary>
        public void AddResponse(ushort key, AbstractPrinterResponse response)
        {
            if (printerResponses.ContainsKey(key))
            {
                logger.Warn("The printer responses already contain a command " + key + ", ignoring this command.");
            }
            else
            {
                printerResponses.Add(key, response);
            }
        }

        /// <summary>
        /// Remove printer response
        /// </summary>
        /// <param name="key"></param>
        public void Remove(ushort key)
        {
            try
            {
                if (!printerResponses.ContainsKey(key))
                {
                    logger.Debug("Printer responses don't contain command " + key + ", ignoring the remove command.");
                    return;
                }

                printerResponses.Remove(key);
            }
            catch (Exception ex)
            {
                throw new DeviceException("Exception caught during removing printer response:", ex);
            }
        }

        /// <summary>
        /// Enumerates only the responses, not their keys, in the dictionary's own order, which is
        /// not defined.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return printerResponses.Values.GetEnumerator();
        }

    }

    public class AbstractPrinterResponse
    {
        public AbstractPrinterResponse()
        { }
    }

}
