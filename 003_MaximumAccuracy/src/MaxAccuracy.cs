/*
 * Connects to a digital multimeter over a VISA TCP/IP session, resets it and prints its
 * identification reply, then sets up a slow, high-resolution DC voltage reading with autozero on,
 * and prints one reading. CheckDMMError then reads the instrument's error queue and throws if it
 * holds entries, so Main's catch prints them. The finally block closes the session, releases both
 * COM objects, and waits for a key.
 */
using Ivi.Visa.Interop;
using System;

namespace MaximumAccuracy
{
    internal static class MaxAccuracy
    {
        [STAThread]
        public static void Main()
        {
            ResourceManager myResourceManager;
            FormattedIO488 myDmm;

            myResourceManager = new ResourceManagerClass();
            myDmm = new FormattedIO488Class();

            try
            {
                string addr = "TCPIP0::203.0.113.16";
                // The open call times out after 2000 ms, and every read or write after this waits
                // up to 10000 ms, as one reading at 100 NPLC with autozero on takes over 3 s.
                myDmm.IO = (IMessage)myResourceManager.Open(addr, AccessMode.NO_LOCK, 2000, "");
                myDmm.IO.Timeout = 10000;
                // Clearing the session before the first command discards any pending input or
                // output on the instrument interface.
                myDmm.IO.Clear();

                myDmm.WriteString("*RST");
                myDmm.WriteString("*IDN?");
                var answer = myDmm.ReadString();
                Console.WriteLine(answer);

                myDmm.WriteString("CONF:VOLT:DC 100, 0.01");
                myDmm.WriteString("VOLT:DC:NPLC 100");
                myDmm.WriteString("VOLT:DC:RES .0003");
                myDmm.WriteString("VOLT:DC:RES .00003");
                myDmm.WriteString("VOLT:DC:ZERO:AUTO ON");

                // READ? measures with the settings above; ReadNumber parses the ASCII reply into
                // an object, which is converted to double for printing.
                myDmm.WriteString("READ?");
                Console.WriteLine(Convert.ToDouble(myDmm.ReadNumber(IEEEASCIIType.ASCIIType_Any)).ToString());
                
                CheckDMMError(myDmm);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Concat("Error occured: ", ex.Message));
            }
            finally
            {
                // Each cleanup step has its own try, so a failed Close still lets both COM objects
                // be released; errors here are ignored.
                try
                {
                    myDmm.IO.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(myDmm);
                }
                catch (Exception)
                {
                }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(myResourceManager);
                }
                catch (Exception)
                {
                }
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
        }

        public static void CheckDMMError(FormattedIO488 myDmm)
        {
            myDmm.WriteString("SYST:ERR?");
            string theError = myDmm.ReadString();

            // The loop keeps querying until a reply contains "No error", appending every other
            // entry to the first before throwing.
            if (!theError.Contains("No error"))
            {
                string errors = "";

                do
                {
                    myDmm.WriteString("SYST:ERR?");
                    errors = myDmm.ReadString();
                    if (!errors.Contains("No error"))
                        theError = string.Concat(theError, @"\n", errors);

                } while (!errors.Contains("No error"));

                throw new Exception(string.Concat(@"Exception: Encountered system error(s)\n", theError));
            }

            return;
        }
    }
}
