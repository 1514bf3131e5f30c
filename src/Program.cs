using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.Remoting.Messaging;

/* Explanation of the utility:
 * This utility is for removing the 3rd party camera driver on the Surface laptop
 * Because 3rd party camera driver uses too much CPU cost and As a result,
 * CPU cost of Microsoft Teams is high, but cannot be fixed by MS.
 * We discussed with MS and came to conclusion that
 * we need to remove the 3rd party camera driver from our repro.
 * This utility will be used until the camera driver will be fixed or upgraded.
 * 
 * 
 * Description of solution:
 * 1. 
 * Enumerate a list of 3rd party camera driver oem(Original Equipment Manufacturer)
 * that named qccam (Qualcomm Camera) using pnputil 
 * 
 * 2. 
 * With applicable qccam_oem list from the step 1, uninstall 3rd party camera driver
 * using pnputil
 * 
 * BEFORE running
 * Create a folder :
 * unzip the solution under the Documents folder
 * C:\Users\username\Documents\CpuPerfTips_v2.1\eagleCameraRemoveDriver
 * 
 * To run the utility :
 * please lauch the eagleCameraRemoveDriver.exe from C:
 * 
 * Requirements :
 * .Net Framework 4.7.2
 * 
 */

namespace eagleCameraRemoveDriver
{
    class Program
    {
        /// <summary>
        /// 0 means no qccam driver was found after uninstalling. 1 means at least one remains.
        /// </summary>
        public static int flag = 0; // flag is to indicate that result of uninstallation

        static void Main(string[] args)
        {
            // existQccamOemInf is a list for containing applicable list of camera driver oem.
            List<string> existQccamOemInf = new List<string>();

             // it enumerates current 3rd party drivers on the machine 
            enumDrivers();

            // it filters applicable list for qccam from the enumerated all drivers.
            existQccamOemInf = generateQccamOemInfList();

            // msg for notifying starting of uninstallation 
            Console.WriteLine("----------------------------------------------------------");
            Console.WriteLine("Uninstallation of camera driver has been started.");
            Console.WriteLine("Please wait until completed and do not close the application.");
            Console.WriteLine("...");

            // method to uninstall applicable a list of qccam
            uninstallQccamDriver(existQccamOemInf);

            // Below list is to contain applicable qccam oem list after uninstallation was done.
            List<string> restQccamOemInf = new List<string>();

            // method to check if applicable a list of qccam exists.
            restQccamOemInf = checkQccamDriver();

            // flag == 1 indicates that driver haven't been removed yet fully.
            if (flag == 1)
            {
                int num = 0;
                // notify that remaining list.
                foreach (string item in restQccamOemInf)
                {
                    // num tracks the same position as the foreach, so each remaining name is
                    // printed in list order.
                    Console.WriteLine("FAILED! : " + restQccamOemInf[num] + " still exists.");
                    num = num + 1;
                }

                // notify that reproduce the uninstallation.
                Console.WriteLine("Please close the application and try again.");
                Console.WriteLine("----------------------------------------------------------");
            }
            else if(flag == 0)
            {
                // flag == 0 indicates, all driver successfully has been uninstalled.
                Console.WriteLine("Uninstallation process has been completed.");
                Console.WriteLine("You may now close the application.");
                Console.WriteLine("----------------------------------------------------------");
            }

            // after process is done, press any key to exit to system.
            Console.ReadKey();

        }

        // enumDrivers() function is for enumerating current 3pp driver, after enumerating, write to enumDrivers.txt file
        // pnputil command is for enumerating currently installed drivers.
        // pnputil /enum-driver can enumerate currently installed 3P drivers.
        // And with those 3pp drivers' OEMxx.inf, can be used for deleting the 3pp driver using /delete-driver functional switch.
        // Here, enumDrivers can return very large text, so to avoid this, 
        // printed result of pnputil /enum-drivers can be all saved in enumDrviers.txt
        public static void enumDrivers()
        {
            Process cmd = new Process();
            ProcessStartInfo strI = new ProcessStartInfo();
            strI.WindowStyle = ProcessWindowStyle.Hidden;
            strI.FileName = "cmd.exe";
            strI.Arguments = @"/c pnputil /enum-drivers ";
            cmd.StartInfo = strI;
            // Redirection needs UseShellExecute false. Setting it after assigning StartInfo still
            // works because cmd holds the same object.
            strI.RedirectStandardOutput = true;
            strI.UseShellExecute = false;
            cmd.Start();
            StreamReader reader = cmd.StandardOutput;
            string output = reader.ReadToEnd();
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe buffer.
            cmd.WaitForExit();
            // Written to the current working directory, not the exe folder, and overwritten on
            // every call. The later File.ReadAllText calls depend on this exact path.
            File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "enumDrivers.txt"), output);
        }

        // generateQccamOemInfList() function is for generating qccam Oem list from enumDrivers.txt
        // to generate qccam Oem list from enumDrviers.txt, use Regex Rule.
        // example text from enumDrviers.txt
        // " Publisher Name :               Qualcomm Technologies, Inc.              \r\nDriver package provider :        Qualcomm Technologies              \r\nClass :                          Cameras                            \r\nDriver date and version :        04/13/2017 1.0.0.0                 \r\nSigner Name :                    Qualcomm DCMTransCA                    \r\n "
        // with Original name of oemXX.inf or inf contains qccam, those fileName can be added to the list.
        public static List<string> generateQccamOemInfList()
        {
            List<string> qccamList = new List<string>();
            string output = "";

            output = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "enumDrivers.txt"));
            // The first chunk is the text before the first "Published Name:" label. Each later
            // chunk starts with the rest of that label's line, so its first line is the oemXX.inf
            // name.
            string[] source = Regex.Split(output, "Published Name:", RegexOptions.IgnoreCase);
            foreach (String item in source)
            {
                // Contains is ordinal and case-sensitive, so only lowercase "oem" marks a chunk as
                // a driver entry.
                if (item.Contains("oem"))
                {
                    string[] lst = Regex.Split(item, "\r\n", RegexOptions.IgnoreCase);
                    foreach (String value in lst)
                    {
                        // "qccam" is also matched case-sensitively. An "Original Name" line
                        // without lowercase "qccam" is skipped.
                        if (value.Contains("Original Name:")&&value.Contains("qccam"))
                        {
                          // lst[0] is the published name on the label line, trimmed of padding,
                          // e.g. " oem42.inf " becomes "oem42.inf".
                          qccamList.Add(lst[0].Trim());
                        }
                    }
                }
            }
            return qccamList;
        }

        // Only for uninstalling applicable qccam oem 3pp drivers, runas permission is needed.
        // to do this, call process.start method and with /delete-driver switch,
        // runas verb is set to uninstall.
        public static void uninstallQccamDriver(List<string> oemList)
        {
            string final = "";
            int num = 0;
            // make a template batch file with oemList so that use this file to uninstall qccam oem by runas Administrator
            foreach (string item in oemList)
            {
                // only plain oemXX.inf names are written to the batch file
                if (Regex.IsMatch(oemList[num] ?? "", @"^oem\d+\.inf$", RegexOptions.IgnoreCase))
                {
                    // One pnputil line per accepted name. With an empty or fully rejected list,
                    // the batch file is empty but is still launched with elevation.
                    final = final + "pnputil /delete-driver " + oemList[num] + " /uninstall\r\n";
                }
                num = num + 1;
            }

            // write a uninstallBatch.bat file using created template above.
            string batchPath = Path.Combine(Directory.GetCurrentDirectory(), "uninstallBatch.bat");
            File.WriteAllText(batchPath, final);

            // after uninstallBatch.bat is created, call processstart method and execute it by its full path,
            // setting runas to Administrator (runas needs UseShellExecute) and a hidden window (If not, command prompt is shown)
            var processInfo = new ProcessStartInfo("cmd.exe", @"/c""" + batchPath + @"""");
            // The runas verb only takes effect with UseShellExecute true, so output cannot be
            // redirected here.
            processInfo.Verb = "runas";
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = true;

            // wait until uninstallBatch.bat is done.
            try
            {
                // Only a declined elevation prompt (1223) is caught. Any other start failure
                // propagates out of Main.
                Process uninstallBatch = Process.Start(processInfo);
                uninstallBatch.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                // 1223 is ERROR_CANCELLED: the Administrator prompt was declined, checkQccamDriver() reports what is left.
            }
        }

        // checkQccamDriver() function is for checking the remained oem qccam 3pp driver Again, after uninstallation to check the result from method uninstallQccamDriver()
        // enumDrvies() and used similar Regex Rule that was used for generateQccamList() to check remained oem qccam list.
        public static List<string> checkQccamDriver()
        {
            List<string> qccamList = new List<string>();
            // get enumDrivers enumerated from enumDrivers method.
            enumDrivers();
            string output = "";
            output = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "enumDrivers.txt"));

            string[] source = Regex.Split(output, "Published Name:", RegexOptions.IgnoreCase);
            foreach (String item in source)
            {
                if (item.Contains("oem"))
                {
                    string[] lst = Regex.Split(item, "\r\n", RegexOptions.IgnoreCase);
                    foreach (String value in lst)
                    {
                        if (value.Contains("Original Name:") && value.Contains("qccam"))
                        {
                            // Only this line sets flag, and nothing resets it. If no qccam entry
                            // is found, flag keeps its initial 0.
                            flag = 1;
                            qccamList.Add(lst[0].Trim());
                        }
                    }
                }
            }
            return qccamList;
        }
    }
}
