/*
 * Checks that IOHelperEx.Write replaces a file's whole content and that FindFile sees a file
 * directly in the folder searched.
 */
using System;
using System.IO;
using FBoxOpcServer.Helper;
using Xunit;

namespace FBoxOpcServer.Tests
{
    public class IOHelperExTests
    {
        [Fact]
        public void Write_replaces_the_content_and_FindFile_finds_a_file_in_the_folder_itself()
        {
            // Each run gets its own folder under the temp path.
            var dir = Path.Combine(Path.GetTempPath(), "iohelper-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "a.txt");
            IOHelperEx.Write(file, "longer content");
            // If Write kept the old bytes past the end of the new ones, the read would give
            // "shortr content" instead of "short".
            IOHelperEx.Write(file, "short");
            Assert.Equal("short", IOHelperEx.Read(file));
            Assert.True(IOHelperEx.FindFile(dir, "a.txt"));
            Directory.Delete(dir, true);
        }
    }
}
