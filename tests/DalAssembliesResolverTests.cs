/*
 * Tests check where the installed resolver finds assemblies. The folder of the first
 * sharedinfo.txt line comes ahead of the registry InstallPath, and the registry folder is used
 * when that file is empty. Fixed folders are searched in list order, and an unknown name still
 * throws FileNotFoundException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;
using Xunit;
using Intel.GALDETRO.Common.DalAssembliesResolver;

namespace Tests
{
    public class DalAssembliesResolverTests : IDisposable
    {
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\DAL";

        private static readonly string Root = Path.Combine(Path.GetTempPath(), "DalAssembliesResolverTests");
        /// <summary>
        /// Machine-wide sharedinfo.txt, which Install overwrites and Dispose deletes.
        /// </summary>
        private static readonly string SharedInfo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "DAL", "MasterFrame", "sharedinfo.txt");

        private static string MakeAssembly(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, dir);
            builder.DefineDynamicModule(name, name + ".dll");
            builder.Save(name + ".dll");
            return Path.Combine(dir, name + ".dll");
        }

        /// <summary>
        /// Sets both lookup sources before calling AssembliesResolver: the file text, and a
        /// registry folder under Root.
        /// </summary>
        private static void Install(string sharedInfoLine, string registryFolder)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SharedInfo));
            File.WriteAllText(SharedInfo, sharedInfoLine);
            Registry.SetValue(RegistryKey, "InstallPath", Path.Combine(Root, registryFolder));
            DalAssembliesResolver.AssembliesResolver();
        }

        /// <summary>
        /// Runs after each test; the false flag and the null check keep it from throwing when the
        /// value or key is absent.
        /// </summary>
        public void Dispose()
        {
            File.Delete(SharedInfo);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel\DAL", true))
                key?.DeleteValue("InstallPath", false);
        }

        [Fact]
        public void SharedInfoFolderComesBeforeTheRegistry()
        {
            string shared = MakeAssembly(Path.Combine(Root, "shared"), "FromSharedInfo");
            MakeAssembly(Path.Combine(Root, "passed-over"), "FromSharedInfo");
            // Both folders hold FromSharedInfo, but only the first line's directory is shared, so
            // a load from there shows that line outranks the registry.
            Install(Path.Combine(Root, "shared", "DAL.exe") + "\nsecond line", "passed-over");

            Assert.Equal(shared, Assembly.Load("FromSharedInfo, Version=0.0.0.0, Culture=neutral").Location);
        }

        [Fact]
        public void RegistryFolderWhenSharedInfoIsEmpty()
        {
            string registry = MakeAssembly(Path.Combine(Root, "registry"), "FromRegistry");
            Install("", "registry");

            Assert.Equal(registry, Assembly.Load("FromRegistry").Location);
        }

        [Fact]
        public void ListedFoldersInTheirOrder()
        {
            string libraryDir = Path.GetDirectoryName(typeof(DalAssembliesResolver).Assembly.Location);
            string[] folders =
            {
                Path.Combine(libraryDir, "HDPTraceBox_x86"),
                Path.Combine(libraryDir, "HDPTraceBox_x64"),
                Path.Combine(libraryDir, "TenLiraSDK\\Windows\\bin\\x64"),
                "c:\\svshare\\user_apps\\ttk3"
            };
            // Folder j gets InFolder0 through InFolderj, so InFolder1 sits in folders 1, 2 and 3
            // and must come from folder 1.
            for (int i = 0; i < folders.Length; i++)
                for (int j = i; j < folders.Length; j++)
                    MakeAssembly(folders[j], "InFolder" + i);

            DalAssembliesResolver.AssembliesResolver();

            for (int i = 0; i < folders.Length; i++)
                Assert.Equal(Path.GetFullPath(Path.Combine(folders[i], "InFolder" + i + ".dll")), Assembly.Load("InFolder" + i).Location);
        }

        [Fact]
        public void NameFoundNowhereThrows()
        {
            DalAssembliesResolver.AssembliesResolver();

            Assert.Throws<FileNotFoundException>(() => Assembly.Load("FoundNowhere"));
        }
    }
}
