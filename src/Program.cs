/*
 * Installs CAB packages on a Windows CE device through wceload.exe, then renames staged firmware
 * resource DLLs into place. With no arguments it looks beside the executable for wr50.cab and
 * WR50Loader.cab and installs each one it finds; the loader package is followed by a versioned
 * copy of the loader exe and a boot registry entry pointing at that copy. With "/waitprocessend
 * pid cab" it kills the given process, installs the named cab, deletes it when its path contains
 * FFSDISK, and reboots through a HAL ioctl. Any other first argument is taken as a cab path and
 * installed directly.
 */
namespace install
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using System.Collections;
    using System.Threading;
    using System.Reflection;
    using System.Runtime.InteropServices;

    class Program
    {
        //  dir of Wrloader File
        private const string DIR_SRC_WRLOADER = "\\FFSDISK\\WR50_LOADER";
        //  File name for Wrloader
        private const string FILE_SRC_WRLOADER = "Peldetix.Loader.WR50.exe";  
        // pattern for file after rename
        private const string PAT_SEARCH_WRLOADER = "Peldetix.Loader.WR50.{0}.exe";
        // ioctl codes
        private const uint FILE_DEVICE_HAL = 0x00000101;
        /// <summary>
        /// These feed CTL_CODE; both being zero leaves the method bits (0-1) and access bits
        /// (14-15) of the ioctl code clear.
        /// </summary>
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_ANY_ACCESS = 0;

        /// <summary>
        /// Reboot is the only caller, and it passes no input or output buffers.
        /// </summary>
        [DllImport("Coredll.dll")]
        private static extern UInt32 KernelIoControl(UInt32 dwIoControlCode, IntPtr lpInBuf, UInt32 nInBufSize, IntPtr lpOutBuf, UInt32 nOutBufSize, ref UInt32 lpBytesReturned);

        static void Main(string[] args)
        {
            // print our version
            Assembly appasm = Assembly.GetExecutingAssembly();
            AssemblyName name = appasm.GetName();
            Console.WriteLine("install.exe {0}.{1:D2}", name.Version.Major, name.Version.Minor);
            // CodeBase is a URI, so LocalPath turns it into a device path; that directory is the
            // only entry in pathList.
            string directory = Path.GetDirectoryName(new Uri(name.CodeBase).LocalPath); //fully qualified path

            ArrayList pathList = new ArrayList();
            pathList.Add(directory);

            if (args.Length > 0)
            {
                if (args[0].ToLower() == "/waitprocessend")
                {
                    // args[1] is the process id and args[2] the cab path.
                    int pid = Convert.ToInt32(args[1]);

                    Process p = Process.GetProcessById(pid);
                    Console.WriteLine("Wait for Process {0}", p.Id);
                   
                    // The process is killed rather than asked to close; WaitForExit then blocks
                    // until it is gone, and the sleep adds a further pause before wceload runs.
                    p.Kill();
                    p.WaitForExit();
                    Thread.Sleep(2000);
                    Console.WriteLine("Process Finished");

                    string strCabFile = args[2];
                    // Spaces arrive encoded, so "\FFSDISK\My%20Update.cab" becomes "\FFSDISK\My
                    // Update.cab".
                    strCabFile = strCabFile.Replace("%20", " ");
                    InstallCAB(strCabFile);
                    // This runs even when InstallCAB timed out or found no file; after a finished
                    // install it is the second pass.
                    MoveRessourceFiles();

                    // The match is case-insensitive and can fall anywhere in the path.
                    if (strCabFile.IndexOf("FFSDISK", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Console.WriteLine("delete cab");
                        File.Delete(strCabFile);
                    }
                    Console.WriteLine("Wait for restart");
                    Thread.Sleep(2000);
                    Reboot();
                }
                else
                {
                    InstallCAB(args[0]);
                }
            }
            else
            {
                // FindFile returns an empty string when nothing matches, which the Length checks
                // below rely on.
                string fileName = FindFile(pathList, "wr50.cab");
                if (fileName.Length > 0)
                {
                    InstallCAB(fileName);
                }
                string loaderFileName = FindFile(pathList, "WR50Loader.cab");
                if (loaderFileName.Length > 0)
                {
                    InstallCAB(loaderFileName);
                    RenameLoader();
                }

                if ((fileName.Length + loaderFileName.Length) == 0)
                {
                    Console.WriteLine("No WR50.cab nor WR50Loader.cab File found !!");
                }
            }
        }
        private static void InstallCAB(string f)
        {
            if (File.Exists(f))
            {
                Process proc = new Process();
                proc.StartInfo.FileName = "\\windows\\wceload.exe";
                // The path is quoted so that spaces in it survive as one argument.
                proc.StartInfo.Arguments = "/noaskdest /delete 0 /noui /noUninstall \"" + f + "\" ";
                Console.WriteLine("Arg:" + proc.StartInfo.Arguments);
                proc.Start();
                // 100 polls of 200 ms allow about 20 seconds; on timeout the method returns
                // without waiting further and skips the resource move.
                int timeout = 100;
                while (proc.HasExited == false)
                {
                    Thread.Sleep(200);
                    timeout = timeout - 1;
                    if (timeout == 0)
                    {
                        Console.WriteLine("Timeout");
                        return;
                    }
                }
                Console.WriteLine("Installed {0}", proc.ExitCode);
                // Runs once wceload has exited, whatever its exit code.
                MoveRessourceFiles();
            }
            else
            {
                Console.WriteLine("Cab File {0} not found", f);
            }
        }
        /// <summary>
        /// Returns the first directory, in list order, that holds the file, or an empty string.
        /// </summary>
        private static string FindFile(ArrayList dirs, string file)
        {
            foreach (string dir in dirs)
            {
                string fullpath = Path.Combine(dir, file);
                if (File.Exists(fullpath))
                {
                    return fullpath;
                }
            }
            return (string.Empty);
        }

        private static void RenameLoader()
        {
            Console.WriteLine("Install Loader");
            string path = Path.Combine(DIR_SRC_WRLOADER, FILE_SRC_WRLOADER);

            if (File.Exists(path))
            {

                // The loader is loaded only to read its assembly version for the copy's name.
                Assembly fileasm = Assembly.LoadFrom(path);

                string nextfilename = Path.Combine(DIR_SRC_WRLOADER, string.Format(PAT_SEARCH_WRLOADER, fileasm.GetName().Version.ToString(4)));
                try
                {
                    // Overwrite is on, so reinstalling the same version replaces the earlier copy.
                    File.Copy(path, nextfilename, true);
                }
                catch
                {
                    Console.WriteLine("Could not Copy File " + path);
                    return;
                }


                 //Setting Launch50 Registry Entry
                RegistryKey regsubkey = Registry.LocalMachine.OpenSubKey("init", true);
                // The boot entry points at the versioned copy, so it is written only after the
                // copy above succeeded.
                regsubkey.SetValue("Launch50", nextfilename);
                regsubkey.Flush();
                regsubkey.Close();
                Thread.Sleep(1000);
            }
        }

        private static void MoveRessourceFiles()
        {
            ArrayList dllList = new ArrayList();
            // The pattern picks up staged files such as "App.resources.dll.new" as well as live
            // "App.resources.dll" files.
            GetAllDlls(dllList, "\\ffsdisk\\WR50_Firmware", "*resources.dll.*");
            CopyResourceFiles(dllList);
        }

        private static void GetAllDlls(ArrayList list, string path, string Pattern)
        {
            // Only the immediate subfolders are scanned; files directly in WR50_Firmware or in
            // deeper folders are not collected.
            string[] arrResolution = Directory.GetDirectories(path);
            foreach (string dirResolution in arrResolution)
            {
                string[] arrLanguage = Directory.GetFiles(dirResolution, Pattern);
                foreach (string fileLanguage in arrLanguage)
                {
                    list.Add(fileLanguage);
                }
            }
        }

        private static void CopyResourceFiles(ArrayList list)
        {
            string targetPath;
            foreach (string file in list)
            {
                // The pattern's trailing ".*" also matches the live file itself, which stays.
                if (Path.GetExtension(file).Equals(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Dropping the last extension turns "...\320x240\App.resources.dll.new" into
                // "...\320x240\App.resources.dll".
                targetPath = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
                if (File.Exists(targetPath))
                {
                    // Attributes are reset first so a read-only target can be deleted.
                    new FileInfo(targetPath).Attributes = FileAttributes.Normal;
                    File.Delete(targetPath);
                }
                File.Move(file, targetPath);
                // 9 is the length of "Firmware\", so this prints a path such as
                // "320x240\App.resources.dll".
                Console.WriteLine("{0}", targetPath.Substring(targetPath.IndexOf(@"Firmware\", StringComparison.OrdinalIgnoreCase) + 9));
            }
        }
        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Packs device type, access, function and method into one code; FILE_DEVICE_HAL with
            // function 15 gives 0x01010000 | 0x3C = 0x0101003C.
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        public static void Reboot()
        {
            uint nDWbytes = 0;
            uint IOCTL_HAL_REBOOT = CTL_CODE(FILE_DEVICE_HAL, 15, METHOD_BUFFERED, FILE_ANY_ACCESS);
            // The return value and the byte count are not checked.
            KernelIoControl(IOCTL_HAL_REBOOT, IntPtr.Zero, 0, IntPtr.Zero, 0, ref nDWbytes);
        }
    }
}
