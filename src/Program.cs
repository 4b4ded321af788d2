using System;
using System.Xml;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SolviLor
{
    static class Program
    {
        public const string SERVICE_NAME = "HiPatchService";
        public static string LAUNCHER_EXE = "ZenleFenLauncherUI.exe";

        [STAThread]
        static int Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                if (args[0].ToLower() == "proxy" )
                {
                    ProxyLaunch(args);
                    return 0;
                }
                else if (args[0].ToLower() == "installshield")
                {
                    return ProxyInstallShield(args);
                }
            }
            MessageBox.Show("Invalid arguments " + Environment.CommandLine, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return -1;
        }

        public static bool CurrentDriveIsFAT32()
        {
            try
            {
                // Only the first character of the full path is used as the drive letter, so an
                // executable run from a UNC path yields a bogus drive and the catch below reports
                // "not FAT32".
                string driveID = Path.GetFullPath(Application.ExecutablePath).Substring(0, 1).ToUpper();
                DriveInfo info = new DriveInfo(driveID);

                return info.DriveFormat.ToUpper().Contains("FAT32");
            }
            catch
            {
                // Any failure to read the drive format is treated as not FAT32, so installation
                // goes ahead rather than being blocked.
                return false;
            }
        }

        //Returns false if we can definitively verify that the service is not installed, true otherwise.
        private static bool ZenleFenServiceIsInstalled
        {
            get
            {
                try
                {
                    ServiceControllerStatus status;
                    ServiceController patchService = new ServiceController(SERVICE_NAME);
                    // Reading Status is what actually queries the service manager;
                    // InvalidOperationException here means the service does not exist, and only
                    // that case counts as "not installed".
                    using (patchService)
                        status = patchService.Status;
                    return true;
                }
                catch (System.InvalidOperationException)
                {
                    return false;
                }
                catch
                {
                    // Other errors, such as access problems, leave the answer unknown, and the
                    // launch is allowed to go ahead.
                    return true; //if something else went wrong...
                }
            }
        }

        //This proxy is called by Steam scripts when the GAME is to be installed or checked.
        //It will not allow installation to a FAT32 partition because the game cannot install there.
        //Once properly installed, the service will take care of launching proxy
        public static int ProxyInstallShield(string[] args)
        {
            //Scan for FAT 32 first. If we are FAT 32 we have to abort.

            if ( CurrentDriveIsFAT32() )
            {
                MessageBox.Show("Hi-Rez Games cannot be installed to a FAT32 partitioned hard drive", "Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -2;
            }

            // With only "installshield" given there is no file name, and starting fails in the try below.
            ProcessStartInfo procInfo = new ProcessStartInfo(args.Length > 1 ? args[1] : "");
            procInfo.Arguments = "";
            procInfo.WindowStyle = ProcessWindowStyle.Normal;

            //Install shield sends the proxy two args: "installshield" otherexec.exe

            for (int i = 2; i < args.Length; ++i)
                procInfo.Arguments += (args[i].Contains(" ") ? "\"" + args[i] + "\"" : args[i]) + " ";

            try
            {
                Process p = Process.Start(procInfo);
                p.WaitForExit();
                int exitCode = p.ExitCode;
                // 3010 is the Windows "success, reboot required" code; both it and the 0x80042000
                // value are folded into success so the caller sees 0, while any other installer
                // exit code is passed back unchanged.
                if (exitCode == unchecked((int)0x80042000) || exitCode == 3010)
                    return 0;
                return exitCode;
            }
            catch (Exception e)
            {
                MessageBox.Show("Cannot launch " + procInfo.FileName + "\n" + e, "Hi-Rez/Steam Interface", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }

        //This proxy is called by the HiPatch SERVICE when the game runs. It is not launched by the steam script. 
        //This eliminates steam's interefence with our checks.
        private static void ProxyLaunch(string[] args)
        {
            if (!ZenleFenServiceIsInstalled)
            {
                MessageBox.Show("The Hi-Rez Studios Authenticate and Update Service must be installed.\r\n"
                        +"Re-run the pre-requisite programs from steam, or run the file InstallZenlefenService.exe "
                        +"from the prereq subdirectory in the steam folder for this game.",
                        "Hi-Rez/Steam Interface", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var proxyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string launcherPath = LocatePatcherEXE(proxyDirectory);

            if (launcherPath == null)
            {
                MessageBox.Show("Cannot find the Hi-Rez installation", "Hi-Rez/Steam Interface", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            ProcessStartInfo procInfo = new ProcessStartInfo(launcherPath);
            procInfo.Arguments = "";
            procInfo.WindowStyle = ProcessWindowStyle.Normal;

            foreach (string argument in args)
            {
                // Only the "proxy" verb is dropped; an argument with spaces is quoted to stay whole.
                if (argument.ToLower() != "proxy")
                    procInfo.Arguments += (argument.Contains(" ") ? "\"" + argument + "\"" : argument) + " ";
            }
            // The launcher is started without waiting, and Main returns 0 whatever it does.
            Process.Start(procInfo);
        }

        static string GetAppDataPath(string programName)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                    "\\Hi-Rez Studios\\" + programName;
        }

        static string GetConfigFilePath(string programName)
        {
            return GetAppDataPath(programName) + "\\" + programName + ".config";
        }

        static XmlDocument LoadConfigDocument(string filePath)
        {
            XmlDocument doc = null;
            try
            {
                doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(filePath);
                return doc;
            }
            catch (FileNotFoundException e)
            {
                throw new Exception("No configuration file found.", e);
            }
        }

        public static string ReadSetting(string filePath, string key)
        {
            XmlDocument doc = LoadConfigDocument(filePath);
            XmlNode appSettingsNode = doc.SelectSingleNode("//appSettings");
            if (appSettingsNode == null)
                throw new InvalidOperationException("appSettings section not found in config file.");

            try {
                foreach (XmlNode node in appSettingsNode.SelectNodes("add"))
                {
                    XmlElement addElement = node as XmlElement;
                    if (addElement != null && addElement.GetAttribute("key") == key)
                    {
                        return addElement.GetAttribute("value");
                    }
                }
            } catch {}
            return null;
        }

        //This will pick up the installation folder defined by the service, but if that fails it will
        //look in all possible alternative locations.
        static string LocatePatcherEXE(string ignoreDir)
        {
            string foundPath = null;

            try
            {
                //Build from the service installation directory
                string configFilePath = GetConfigFilePath(SERVICE_NAME);
                string serviceInstallDir = ReadSetting(configFilePath, "ServiceEXEDirectory");
                if (serviceInstallDir != null)
                {
                    foundPath = Path.Combine(serviceInstallDir, LAUNCHER_EXE);
                    if (File.Exists(foundPath))
                        return foundPath;
                }
            }
            catch { }

            // The proxy's own folder is excluded so it never launches the launcher copy that sits
            // next to itself.
            ignoreDir = Path.GetFullPath(ignoreDir).ToLower();
            /*
             * None of this worked, so we add a list of common things that can fail and search... 
             */
            List<string> pathsToTry = new List<string>();
            //Assume a typical NATIVE x86 installation at C:
            pathsToTry.Add("C:\\Program Files (x86)\\Hi-Rez Studios");
            // These C: paths are kept as templates; the drive letter is swapped in below. For
            // example, "C:\\Program Files\\Hi-Rez Studios" on drive "E:\\" becomes "E:\\Program
            // Files\\Hi-Rez Studios".
            pathsToTry.Add("C:\\Program Files\\Hi-Rez Studios");
            //For every hard drive on the machines, assume a typical installation.
            //First, build the paths for C: and copy them to the final list.
            List<string> allPathsToTry = new List<string>(pathsToTry);
            //Now for each additional installed DRIVE, add the paths on that drive as well.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Fixed drives are always scanned; removable drives only when ready. C: appears
                // twice, once from the templates and once from the drive list, which costs only a
                // repeated check.
                if (drive.DriveType != DriveType.Fixed && (drive.DriveType != DriveType.Removable || !drive.IsReady)) continue;
                foreach (string path in pathsToTry)
                    allPathsToTry.Add(drive.Name.Substring(0, 1) + path.Substring(1));
            }
            foreach (string path in allPathsToTry)
            {
                if ( !Directory.Exists(path) )
                    continue;
                foundPath = Path.Combine(path, LAUNCHER_EXE);
                // The directory must exist and hold the launcher; the first match in list order
                // wins, Program Files (x86) before Program Files on each drive.
                if (File.Exists(foundPath) && Path.GetFullPath(path).ToLower() != ignoreDir)
                    return foundPath;
            }
            return null;
        }
    }
}
