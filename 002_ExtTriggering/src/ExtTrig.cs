/*
 * Connects to a multimeter over VISA at a TCP/IP address, resets it, prints its identity, sets up
 * DC voltage readings with a trigger count of 5 from an external positive-slope trigger, then
 * reads and prints the returned values. Main owns the VISA and COM objects and releases them in
 * finally, whether or not an error occurs. CheckDMMError reads the instrument's error queue after
 * the readings and throws if any entry lacks "No error". Main's catch only prints that exception.
 */
using System;
using System.Runtime.InteropServices;
using Ivi.Visa.Interop;

namespace ExtTriggering
{
    class ExtTrig
    {
        //Add reference to IVI.VISA.Interop.dll
        [STAThread]
        public static void Main()
        {
            FormattedIO488 myDmm = new FormattedIO488Class();
            ResourceManager viRm = new ResourceManagerClass();

            try
            {
                var deviceId = "TCPIP0::203.0.113.16";

                // Initialize the DMM interface
                myDmm.IO = (IMessage)viRm.Open(deviceId, AccessMode.NO_LOCK, 2000, "");
                // The timeout is in milliseconds and applies to each read. If the triggers do not
                // arrive in time, the read throws and the catch prints it.
                myDmm.IO.Timeout = 3000;
                myDmm.IO.Clear();

                // Generate Reset and query ID
                myDmm.WriteString("*RST", true);
                myDmm.WriteString("*IDN?", true);

                string strRead;
                strRead = myDmm.ReadString();            
                Console.WriteLine(strRead);

                myDmm.WriteString("CONF:VOLT:DC", true);
                myDmm.WriteString("TRIG:COUN 5", true);
                myDmm.WriteString("TRIG:SOUR EXT", true);
                myDmm.WriteString("TRIG:SLOP POS", true);
                myDmm.WriteString("OUTP:TRIG:SLOP POS", true);

                // READ? waits for the configured triggers before the instrument returns values.
                myDmm.WriteString("READ?", true);

                // The comma- and semicolon-separated ASCII reply is parsed into an array that is
                // converted item by item.
                var measureResult = myDmm.ReadList(IEEEASCIIType.ASCIIType_Any, ",;");
                foreach(object item in (System.Array)measureResult)
                {
                    double value = Convert.ToDouble(item);
                    Console.WriteLine(value.ToString());
                }
                CheckDMMError(myDmm);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occured: " + ex.Message);
            }
            finally
            {
                // close and release COM objects
                try { myDmm.IO.Close(); }
                catch (Exception ex) { }

                // Each cleanup step has its own try, so one failure does not stop the later
                // releases.
                try { Marshal.ReleaseComObject(myDmm); } 
                catch (Exception ex) { }
                try { Marshal.ReleaseComObject(viRm); } 
                catch (Exception ex) { }
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
        }
        

        /// <summary>
        /// Helper method to assist with error checking.
        /// </summary>
        public static void CheckDMMError(FormattedIO488 myDmm)
        {
            myDmm.WriteString("SYST:ERR?", true);
            string response = myDmm.ReadString();
            if (response.Contains("No error"))
            {
                return;
            }
            else
            {
                string exMsg = response;
                // The first error is already in exMsg. Each query pops the next queue entry until
                // "No error" comes back.
                while (!response.Contains("No error"))
                {
                    myDmm.WriteString("SYST:ERR?", true);
                    response = myDmm.ReadString();
                    if(!response.Contains("No error")) exMsg += "\\n" + response;
                }
                throw new Exception("Exception: Encountered system error(s)\\n" + exMsg);
            }
        }
    }
}
