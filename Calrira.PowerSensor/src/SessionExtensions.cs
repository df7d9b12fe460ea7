/*
 * Adds connection, presence and readiness checks to VISA USB sessions, translating specific VISA
 * error codes into booleans or disconnect exceptions.
 */
using System;
using Ivi.Visa;
using System.Linq;
using System.Threading;

namespace Calrira.PowerSensor
{
    

    public static class SessionExtensions
    {
    


        /// <summary>
        /// Reading ResourceName is the probe: success means connected, ErrorInvalidParameter means
        /// not connected, and any other VISA error is rethrown.
        /// </summary>
        public static bool IsConnected(this IUsbSession session)
        {
            // Forcing the session to open the "connection" I guess.
            try
            {
                var rName = session.ResourceName;
                return true;
            }
            catch (NativeVisaException e)
            {
                if (e.ErrorCode == (int)VisaStatusCode.ErrorInvalidParameter)
                {
                    return false;
                }
                else
                    throw e;
            }
        }

        public static bool IsResourceFound(this IUsbSession session)
        {
            try
            {
                // The session's resource name is used as a search pattern; at least one match
                // means the device is still listed, and ErrorInvalidParameter counts as not found.
                return GlobalResourceManager.Find(session.ResourceName).Count() > 0; 
            }
            catch (NativeVisaException e)
            {
                if (e.ErrorCode == (int)VisaStatusCode.ErrorInvalidParameter)
                {
                    return false;
                }
                else
                    throw e;
            }
        }

        public static void WaitForSensorReady(this IUsbSession session)
        {
            while (true)
            {
                try
                {
                    // Waits while the status byte equals exactly User3 combined with
                    // EventStatusRegister; any other value ends the wait, and the method sets no
                    // deadline.
                    if (session.ReadStatusByte() != (StatusByteFlags.User3 | StatusByteFlags.EventStatusRegister))
                        break;
                }
                catch (NativeVisaException e)
                {
                    // A timeout retries at once, skipping the one-second sleep; SystemError and
                    // InvalidParameter become disconnects, and other errors propagate.
                    if (e.ErrorCode == (Int32)VisaStatusCode.ErrorSystemError)
                        throw new ScpiTransport.DeviceDisconnectException();
                    else if (e.ErrorCode == (Int32)VisaStatusCode.ErrorTimeout)
                        continue;
                    else if (e.ErrorCode == (Int32)VisaStatusCode.ErrorInvalidParameter)
                        throw new ScpiTransport.DeviceDisconnectException();

                    throw;
                }
                Thread.Sleep(1000);
            }
        }
    }

}
