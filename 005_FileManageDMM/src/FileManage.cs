/*
 * Drives a digital multimeter over a VISA COM session (FormattedIO488 on a TCP/IP resource)
 * through three console-paced examples in turn. It takes ten resistance readings, stores them as a
 * file on the meter and copies that file to the PC. It then saves the meter's state and
 * preferences, resets it and recalls them. Finally it sends the PC file back to internal and,
 * optionally, USB storage, then deletes what it created. CheckDMMError and CheckForUSB query the
 * same session's error queue, and any exception skips the remaining steps and goes to the finally
 * block that closes and releases the COM objects.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Ivi.Visa.Interop;
namespace FileManageDMM
{
    internal static class FileManage
    {
        /// <summary>
        /// Marks the main thread as a single-threaded COM apartment before the VISA COM objects are
        /// created.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            IResourceManager myResourceManager = new ResourceManager();
            FormattedIO488 myDmm = new FormattedIO488();
            string idnResponse;
            string response;
            bool usbPresent;
            string resourceString;
            string fileData;
            FileStream FS;
            byte[] fileBytes;
            string myFile;
            string queryCurrentConfig;
            string queryResetConfig;
            string queryReloadedConfig;
            int fileLength;
            byte[] fileBytesPlus1;
            FileStream fileToUpload;
            try
            {

                resourceString = "TCPIP0::203.0.113.16";

                // The 2000 passed to Open is the open timeout; the 5000 set next governs each
                // later read.
                myDmm.IO = (IMessage)myResourceManager.Open(resourceString, AccessMode.NO_LOCK, 2000, "");
                myDmm.IO.Timeout = 5000;

                // Clearing the session and resetting the meter puts it in a known state before the
                // examples configure it.
                myDmm.IO.Clear();
                myDmm.WriteString("*RST");
                myDmm.WriteString("*IDN?");
                idnResponse = myDmm.ReadString();
                Console.WriteLine(idnResponse);

                Console.WriteLine("Example 1: Get readings from DMM, also store readings from DMM into a file on DMM");
                myDmm.WriteString("CONF:RES 1000, 0.01");
                myDmm.WriteString("SAMP:COUN 10");
                myDmm.WriteString("READ?");

                // ReadList splits the ASCII reply at commas or semicolons, so with SAMP:COUN 10
                // the array should hold ten readings.
                object[] data = (object[])myDmm.ReadList(IEEEASCIIType.ASCIIType_Any, ",;");

                foreach (object item in data)
                {
                    double reading = Convert.ToDouble(item);
                    Console.WriteLine(reading.ToString());
                }
                CheckDMMError(myDmm);

                // Example Store readings into a file on DMM
                myDmm.WriteString("MMEM:STOR:DATA RDG_STORE, \"INT:\\MyOhmsRdgs\"");
                // The store command gives no extension but the upload asks for MyOhmsRdgs.csv, so
                // this step relies on the meter naming the stored file with that extension.
                myDmm.WriteString("MMEM:UPL? \"INT:\\MyOhmsRdgs.csv\"");
                // The reply is an IEEE definite-length block; its bytes are kept both for printing
                // as UTF-8 text and for writing to the PC file.
                fileBytes = (byte[])myDmm.ReadIEEEBlock(IEEEBinaryType.BinaryType_UI1, false, true);
                fileData = Encoding.UTF8.GetString(fileBytes);
                Console.WriteLine("\\nReadings from File:");
                Console.WriteLine(fileData);
                CheckDMMError(myDmm);

                // Example of using .NET to upload file to PC
                myFile = "C:\\Temp\\OhmsReadings.txt";
                // FileMode.Create overwrites any existing file. File.Open throws if C:\Temp does
                // not exist, which ends the run through the catch block.
                FS = File.Open(myFile, System.IO.FileMode.Create);
                FS.Write(fileBytes, 0, fileBytes.Length);
                FS.Close();
                Console.WriteLine("Ohms readings saved at: " + myFile);
                Console.WriteLine("Press any key to continue to Example 2");
                Console.ReadKey();

                Console.WriteLine("Example 2: Create State files from DMM, reset DMM, then recall the state from the State files");
                myDmm.WriteString("CONF?");
                queryCurrentConfig = myDmm.ReadString();
                Console.WriteLine("Current Configuration is: " + queryCurrentConfig);

                // State and preferences are saved before *RST so the later CONF? replies can show
                // the reset and then the recall. The load commands name the .sta and .prf files
                // these stores produce.
                myDmm.WriteString("MMEM:STOR:STAT \"INT:\\OhmsStat\"");
                myDmm.WriteString("MMEM:STOR:PREF \"INT:\\OhmsPref\"");
                myDmm.WriteString("*RST");
                myDmm.WriteString("CONF?");
                queryResetConfig = myDmm.ReadString();
                Console.WriteLine("Reset Configuration is: " + queryResetConfig);
                Console.WriteLine("Recalling State and preferences into DMM");
                myDmm.WriteString("MMEM:LOAD:STAT \"INT:\\OhmsStat.sta\"");
                myDmm.WriteString("MMEM:LOAD:PREF \"INT:\\OhmsPref.prf\"");
                myDmm.WriteString("CONF?");
                queryReloadedConfig = myDmm.ReadString();
                Console.WriteLine("Reloaded Configuration is: " + queryReloadedConfig);
                Console.WriteLine("Press any key to continue to Example 3");
                Console.ReadKey();

                Console.WriteLine("Example 3: Copy files from PC to DMM");
                myDmm.WriteString("MMEM:MDIR \"INT:\\Rdgs\"");
                myDmm.WriteString("MMEM:DOWN:FNAM \"INT:\\Rdgs\\MyOhmsRdgs.csv\"");
                CheckDMMError(myDmm);
                // Example 3 reopens the file written in Example 1, so myFile must still hold that
                // path.
                fileToUpload = File.Open(myFile, System.IO.FileMode.Open);
                fileLength = (int)fileToUpload.Length;
                // Get an extra byte to create EOI at end of file
                fileBytesPlus1 = new byte[fileLength + 1];
                fileToUpload.Read(fileBytesPlus1, 0, fileLength);
                fileToUpload.Close();
                // The target name must be set by MMEM:DOWN:FNAM before this block is sent. The
                // same byte array is reused for the USB copy.
                myDmm.WriteIEEEBlock("MMEM:DOWN:DATA ", fileBytesPlus1, true);
                CheckDMMError(myDmm);

                myDmm.WriteString("MMEM:CAT? \"INT:\\Rdgs\"");
                response = myDmm.ReadString();
                Console.WriteLine("INT:\\Rdgs\\ contains: " + response);

                // May wait for a key press while the user inserts a drive or presses Esc to skip
                // the USB copy.
                usbPresent = CheckForUSB(myDmm);
                if (usbPresent == true)
                {
                    myDmm.WriteString("MMEM:MDIR \"USB:\\Rdgs\"");
                    CheckDMMError(myDmm);
                    myDmm.WriteString("MMEM:DOWN:FNAM \"USB:\\Rdgs\\MyOhmsRdgs.csv\"");
                    CheckDMMError(myDmm);
                    myDmm.WriteIEEEBlock("MMEM:DOWN:DATA ", fileBytesPlus1, true);
                    CheckDMMError(myDmm);

                    myDmm.WriteString("MMEM:CAT? \"USB:\\Rdgs\"");
                    response = myDmm.ReadString();
                    Console.WriteLine("USB:\\Rdgs\\ contains: " + response);
                }

                Console.WriteLine("Press any key to delete all files created by this example");
                Console.ReadKey();
                // Errors from these three deletes are read together by the one CheckDMMError call
                // that follows.
                myDmm.WriteString("MMEM:DEL \"INT:\\MyOhmsRdgs.csv\"");
                myDmm.WriteString("MMEM:DEL \"INT:\\OhmsStat.sta\"");
                myDmm.WriteString("MMEM:DEL \"INT:\\OhmsPref.prf\"");
                CheckDMMError(myDmm);
                myDmm.WriteString("MMEM:DEL \"INT:\\Rdgs\\MyOhmsRdgs.csv\"");
                CheckDMMError(myDmm);
                // The directory is removed only after its file has been deleted.
                myDmm.WriteString("MMEM:RDIR \"INT:\\Rdgs\"");
                CheckDMMError(myDmm);

                if (usbPresent == true)
                {
                    myDmm.WriteString("MMEM:DEL \"USB:\\Rdgs\\MyOhmsRdgs.csv\"");
                    CheckDMMError(myDmm);
                    myDmm.WriteString("MMEM:RDIR \"USB:\\Rdgs\"");
                    CheckDMMError(myDmm);
                }


                
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error occured: " + ex.Message);
                                        
                }
            finally
            {
                // Each release has its own try so one failure, such as Open having failed earlier,
                // does not stop the rest or the final prompt.
                try  { myDmm.IO.Close(); }  catch (Exception) { }
                try  { Marshal.ReleaseComObject(myDmm); }  catch (Exception) { }
                try  { Marshal.ReleaseComObject(myResourceManager); }  catch (Exception) { }
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }

        }


        /// <summary>
        /// Reads the meter's error queue with SYST:ERR? until a reply contains "No error", joining
        /// every other reply into one message and throwing it. For example, "-113,Undefined header"
        /// followed by "+0,No error" throws a message holding only the -113 line. A first reply of
        /// "No error" returns without throwing.
        /// </summary>
        public static void CheckDMMError(FormattedIO488 myDmm)
        {

            myDmm.WriteString("SYST:ERR?");
            string response = myDmm.ReadString();

            if (response.Contains("No error"))
            {
                return;
            }
            else
            {
                string lastResponse = response;

                do
                {
                    myDmm.WriteString("SYST:ERR?");
                    lastResponse = myDmm.ReadString();
                    if (!lastResponse.Contains("No error"))
                        response = response + "\\n" + lastResponse;
                }
                while (!lastResponse.Contains("No error"));

                throw new Exception("Exception: Encountered system error(s)\\n" + response);
            }
        }

        /// <summary>
        /// Selects the USB root as the current directory and judges the result from the next
        /// error-queue reply: "+0" means a drive is present. After a "-256" reply the user is
        /// prompted, and Esc returns false.
        /// </summary>
        private static bool CheckForUSB(FormattedIO488 myDMM)
        {
            myDMM.WriteString("MMEM:CDIR \"USB:\\\"");
            myDMM.WriteString("SYST:ERR?");
            string response = myDMM.ReadString();
            
                // Any first reply other than "+0" or "-256" is not drained here and falls through
                // to the second attempt.
                if (response.Contains("+0"))
                {
                    return true;
                }
                else if (response.Contains("-256"))
                {
                    string lastResponse = response;

                    // Drains the remaining errors so the queue is empty before the user is
                    // prompted and the directory change is tried again.
                    do
                    {
                        myDMM.WriteString("SYST:ERR?");
                        lastResponse = myDMM.ReadString();
                        if (!lastResponse.Contains("No error"))
                            response = response + "\\n" + lastResponse;
                    }
                    while (!lastResponse.Contains("No error"));
                    
                    Console.WriteLine("No USB thumb drive connected. Please install one. If you choose not to install one, this program will continue to example 4");
                    Console.WriteLine("Press any key to continue or Press Escape (Esc) key to skip USB copy of file");
                    ConsoleKeyInfo cki;
                    cki = Console.ReadKey();
                    if (cki.Key == ConsoleKey.Escape)
                        return false;
                }

                // Second and last attempt, made after the user had the chance to insert a drive.
                myDMM.WriteString("MMEM:CDIR \"USB:\\\"");
                myDMM.WriteString("SYST:ERR?");
                response = myDMM.ReadString();

                if (response.Contains("+0"))
                {
                    return true;
                }
                else if (response.Contains("-256"))
                {
                    string lastResponse = response;

                    do
                    {
                        myDMM.WriteString("SYST:ERR?");
                        lastResponse = myDMM.ReadString();
                        if (!lastResponse.Contains("No error"))
                            response = response + "\\n" + lastResponse;
                    }
                    while (!lastResponse.Contains("No error"));

                    // A drive that is still missing returns false without throwing, so Main skips
                    // the USB copy and its cleanup.
                    return false;
                }
                else
                {
                    // An unexpected reply is passed to CheckDMMError, which throws when the queue
                    // holds errors; false is returned only if it holds none.
                    CheckDMMError(myDMM);
                    return false;
                }
            

        }
    }
}
