/*
 * Wraps a Bluetooth RFCOMM connection made with the InTheHand library to one device, and holds
 * service identifier and name constants. Callers set currentDevice first. EstablishConWithGUID
 * then closes any earlier stream and client, connects to that device on the given service GUID and
 * opens the stream through AttemptConnectStream. A non-null currentStream after that call marks a
 * usable connection. DecodeAddress and FormatAddress split or punctuate a 12-hex-digit address
 * string.
 */
using System;
using System.IO;
using System .Collections .Generic ;
using System .Windows .Forms;


using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace BlueADL2
{
    public class TMIBT
    {
        // Constants
        public const int TRIPDATASERVICEID = 1;
        /// <summary>
        /// Service numbers 1 to 5, each paired with a display name below.
        /// </summary>
        public const int CONFIGURESERVICEID = 2;
        public const int VEHICLEIDSERVICEID = 3;
        public const int GPSDATASERVICEID = 4;
        public const int CODEUPLOADSERVICEID = 5;

        public const string TRIPDATASERVICENAME = "Trip Data";
        public const string CONFIGURESERVICENAME = "Config";
        public const string VEHICLEIDSERVICENAME = "Vehicle ID";
        public const string GPSDATASERVICENAME = "GPS Data2";
        public const string CODEUPLOADSERVICENAME = "Code Upload";



        //parameters 

        public BluetoothClient bc;
        public BluetoothSocket bs;

        public Stream currentStream;
        public BluetoothDeviceInfo currentDevice;
        public byte [] m_buffer;

        public Guid guidTripDownload, guidConfigure;







        /// <summary>
        /// Returns false if the stream could not be opened, or if any step throws; an exception is
        /// first shown in a message box. A null currentDevice throws at Connect and takes the same
        /// path.
        /// </summary>
        public bool EstablishConWithGUID(Guid guid)
        {
            try
            {
                if (currentStream != null)
                {
                    // The old stream is closed and cleared before reconnecting, so a null
                    // currentStream later means only that this attempt failed.
                    currentStream.Close();
                    currentStream = null;
                }

                if (bc != null)
                {
                    if (bc.Connected)
                    {
                        // A connected client is closed before it is disposed, and a fresh client
                        // is created for every attempt.
                        bc.Close();
                    }

                    bc.Dispose();
                }

                bc = new BluetoothClient();



                bc.Connect(new BluetoothEndPoint(currentDevice.DeviceAddress, guid));


                // A failed stream attempt leaves currentStream null, since the previous stream was
                // closed and cleared above.
                AttemptConnectStream();

                if (currentStream == null)
                {

                    return false;
                }





                
                return true;


                
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString() );
                return false;
            }
        
        }



        /// <summary>
        /// Calls GetStream up to three times; each exception counts one try, and the first success
        /// leaves the loop. After three failures currentStream keeps its earlier value.
        /// </summary>
        private void AttemptConnectStream()
        {
            int i = 0;
            while (i < 3)
            {
                try
                {
                    currentStream = bc.GetStream();
                }
                catch (Exception)
                {
                    i++;          
                    continue;
                }
                break;
            }


        }




        /// <summary>
        /// Reads the address as 12 hex digits. Characters 0–3 become the high part, 4–5 the middle
        /// and 6–11 the low part. For "0123456789AB" this gives [0x6789AB, 0x45, 0x123], with the
        /// low part first. A shorter string throws here.
        /// </summary>
        public int[] DecodeAddress(string address)
        {

            int[] array = new int[3];
            string lowvar, midvar, highvar;
            char[] chararray = address.ToCharArray();



            lowvar = new String(chararray, 6, 6);
            midvar = new String(chararray, 4, 2);
            highvar = new String(chararray, 0, 4);


            array[0] = int.Parse(lowvar, System.Globalization.NumberStyles.HexNumber);
            array[1] = int.Parse(midvar, System.Globalization.NumberStyles.HexNumber);
            array[2] = int.Parse(highvar, System.Globalization.NumberStyles.HexNumber);


            return array;

        }




        /// <summary>
        /// Puts a colon after every two characters except the last pair, so "0123456789AB" becomes
        /// "01:23:45:67:89:AB". The +5 sizes the buffer for the five colons of a 12-character
        /// input.
        /// </summary>
        public string FormatAddress(string address)
        {
            char[] arrAddr = address.ToCharArray();
            char[] arrFormattedAddr = new Char[arrAddr.Length + 5];
            int j = 0;
            for (int i = 0; i < arrAddr.Length; i += 2)
            {

                arrFormattedAddr[j] = arrAddr[i];
                j++;
                arrFormattedAddr[j] = arrAddr[i + 1];
                j++;
                if (i + 2 < arrAddr.Length)
                {
                    arrFormattedAddr[j] = ':';
                    j++;
                }


            }


            return new String(arrFormattedAddr);
        }



       
    }
}
