/*
 * Helps the runtime find assemblies it cannot locate itself, by searching a list of folders.
 * AssembliesResolver builds the list in order: first a DAL path, then subfolders beside the
 * executing assembly, then one fixed folder, and then subscribes the handler. The DAL path is read
 * first from a shared info file and otherwise from the registry. The handler tries each folder for
 * name.dll and returns the first assembly that loads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Intel.GALDETRO.Common.DalAssembliesResolver
{
    public class DalAssembliesResolver
    {
        private const string DAL_PATH_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\DAL";
        private const string DAL_PATH_REGISTRY_VALUE = "InstallPath";

        /// <summary>
        /// Folders in the order the handler tries them; static, so every resolve event shares it
        /// and each AssembliesResolver call appends to it again.
        /// </summary>
        private static List<string> direcroties = new List<string>();

        //
        //  Handled this issue with a registry setting of the DAL Install Path
        //  since getting at the Environment variable [DAL_PATH_ENV_VARIABLE]
        //    isn't feasable without a restart of a given process.
        //
        public static void AssembliesResolver()
        {
            //  Check to see if the DAL_Execution Parameter is populated
            string dalPath = _DetermineDALExecutionPath();
            if (!string.IsNullOrEmpty(dalPath))
            {
                //  use the one we already have
                direcroties.Add(dalPath);
            }

            //  Still variations of this due to POR Tools installed directory variations
            direcroties.Add(Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "HDPTraceBox_x86"));
            direcroties.Add(Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "HDPTraceBox_x64"));
            direcroties.Add(Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TenLiraSDK\\Windows\\bin\\x64"));

            direcroties.Add("c:\\svshare\\user_apps\\ttk3");

            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Subscribed only after the list is filled, so the first resolve event already sees
            // every folder.
            currentDomain.AssemblyResolve += new ResolveEventHandler(DALResolveEventHandler);
        }

        private static string _DetermineDALExecutionPath()
        {
            string dalPath = "";
                
            string commonAppDataDir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            commonAppDataDir = Path.Combine(commonAppDataDir, "Intel");
            commonAppDataDir = Path.Combine(commonAppDataDir, "DAL");
            commonAppDataDir = Path.Combine(commonAppDataDir, "MasterFrame");
            commonAppDataDir = Path.Combine(commonAppDataDir, "sharedinfo.txt");
            if (File.Exists(commonAppDataDir))
            {
                using (TextReader txtReader = File.OpenText(commonAppDataDir))
                {
                    string entryLine1 = txtReader.ReadLine();
                    // Keeps only the folder of the first line, e.g. "C:\DAL\bin\tool.exe" gives
                    // "C:\DAL\bin"; an empty file or a bare file name leaves dalPath null or
                    // empty, so the registry is tried.
                    dalPath = Path.GetDirectoryName(entryLine1);
                }
            }
            if (string.IsNullOrEmpty(dalPath))
            {
                dalPath = (string)Registry.GetValue(DAL_PATH_REGISTRY_KEY, DAL_PATH_REGISTRY_VALUE, "");
            }
            return dalPath;
        }

        private static Assembly DALResolveEventHandler(object sender, ResolveEventArgs args)
        {
            int commaIndex = args.Name.IndexOf(",");
            string name = commaIndex >= 0 ? args.Name.Substring(0, commaIndex) : args.Name;

            for (int i = 0; i < direcroties.Count; i++)
            {
                try
                {
                    // A missing file or failed load is swallowed and the next folder tried, so
                    // list order decides which copy wins.
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(direcroties[i], name + ".dll"));
                    if (assembly != null)
                        return assembly;
                }
                catch (Exception)
                {
                }
            }

            // Null leaves the runtime to report the failure.
            return null;
        }
    }
}
