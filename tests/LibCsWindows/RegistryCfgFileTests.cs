using System;
using Microsoft.Win32;
using VeldaNix.LibCs.Windows;
using Xunit;

namespace VeldaNix.Tests.LibCsWindows
{
    public class RegistryCfgFileTests
    {
        // The round trip of the Direct library's SharedStatus: the writer fills a volatile key made with the free access rule,
        // a reader opens the same key read-only and reads the values back.
        [Fact]
        public void WriterValuesReadBackThroughReadOnlyKey()
        {
            string name = @"SOFTWARE\VeldaNix\Tests\" + Guid.NewGuid().ToString("N");
            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            try
            {
                RegistryCfgFile writer = RegistryCfgFile.OpenReadWrite(baseKey.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryOptions.Volatile, RegistryApi.FreeRegistrySecurityAccessRule()));
                Assert.True(writer.WriteBoolean("Active", true));
                Assert.True(writer.WriteUnsigned("ProcessId", 4321));
                Assert.True(writer.WriteString("RestUri", "http://127.0.0.1:3998/"));
                Assert.True(writer.WriteInteger("Count", -7));
                writer.Close();

                RegistryCfgFile reader = RegistryCfgFile.OpenReadOnly(baseKey.OpenSubKey(name));
                Assert.True(reader.ReadBoolean("Active", false));
                Assert.Equal(4321, reader.ReadInteger("ProcessId", 0));
                Assert.Equal("http://127.0.0.1:3998/", reader.ReadString("RestUri", ""));
                Assert.Equal(-7, reader.ReadInteger("Count", 0));
                Assert.Equal("none", reader.ReadString("Missing", "none"));
                Assert.False(reader.WriteBoolean("Active", false));
                Assert.True(reader.ReadBoolean("Active", false));
                reader.Close();

                Assert.Null(RegistryCfgFile.OpenReadOnly(baseKey.OpenSubKey(name + "-absent")));
            }
            finally
            {
                baseKey.DeleteSubKeyTree(name, false);
            }
        }
    }
}
