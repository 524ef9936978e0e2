using System;
using System.IO;
using Xunit;

namespace BellaDex.Tests
{
    public class AppEntryTests
    {
        // The crash log goes to the shared data folder when it exists, else to the program's
        // folder, so an early crash is not lost; the shared folder is never created here.
        [Fact]
        public void CrashDataDirIsTheSharedFolderOnlyWhenItExists()
        {
            string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriMex", "KioskDemo");
            bool existed = Directory.Exists(shared);
            try
            {
                if (existed)
                {
                    Assert.Equal(shared, AppEntry.GetCrashDataDir());
                    return;
                }
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, AppEntry.GetCrashDataDir());
                Assert.False(Directory.Exists(shared));
                Directory.CreateDirectory(shared);
                Assert.Equal(shared, AppEntry.GetCrashDataDir());
            }
            finally
            {
                if (!existed && Directory.Exists(shared))
                {
                    Directory.Delete(shared);
                    string maker = Path.GetDirectoryName(shared);
                    if (Directory.GetFileSystemEntries(maker).Length == 0) Directory.Delete(maker);
                }
            }
        }
    }
}
