/*
 * Exercises the file transfer service over its streamed endpoint. Each test writes into its own
 * folder, then reads files back or lists the folder to check what the server did. xUnit builds a
 * new class instance for every test, so dir holds a new random folder name each time and tests
 * never share files. Missing files are expected to come back as FaultException.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using GST.Business;
using Xunit;

namespace Service.Tests
{
    public class FileTransferTests
    {
        private readonly IFileTransferService client = Clients.FileTranfer();
        private readonly string dir = "test/" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Sorts the names so that assertions do not depend on the order in which the server lists
        /// files.
        /// </summary>
        private string[] Names(string path)
        {
            return client.GetRemoteFileInfo(path).Select(f => f.FileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void UploadFile_then_DownloadFile_gives_the_same_bytes()
        {
            // 70000 bytes cycle through 0 to 255, a stream longer than 65536 bytes.
            byte[] bytes = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            client.UploadFile(new RemoteFileInfo { DirectoryName = dir, FileName = "a.bin", Length = bytes.Length, FileByteStream = new MemoryStream(bytes) });

            // Download takes one path joining folder and name, where upload took them separately.
            RemoteFileInfo down = client.DownloadFile(new DownloadRequest { FileName = dir + "/a.bin" });
            MemoryStream ms = new MemoryStream();
            down.FileByteStream.CopyTo(ms);
            Assert.Equal(bytes.Length, down.Length);
            Assert.Equal(bytes, ms.ToArray());

            Assert.ThrowsAny<FaultException>(() => client.DownloadFile(new DownloadRequest { FileName = dir + "/none.bin" }));
        }

        [Fact]
        public void GetRemoteFileInfo_and_GetRemoteDirectoryInfo_list_files_and_folders()
        {
            client.CreateFile(dir, "a.txt", "a", true);
            client.CreateFile(dir + "/sub", "b.txt", "bb", true);

            // Only files directly in the folder are listed. Although sub holds b.txt, the single
            // file is a.txt, and its one-character content gives Length 1.
            ServerFileInfo file = client.GetRemoteFileInfo(dir).Single();
            Assert.Equal("a.txt", file.FileName);
            Assert.Equal(1, file.Length);
            ServerDirectoryInfo sub = client.GetRemoteDirectoryInfo(dir).Single();
            Assert.Equal("sub", sub.DirName);
            // DirPathName is expected as a fixed storage root prefix, then dir and the folder
            // name, ending with a slash.
            Assert.Equal("/devstoreaccount1/fileroot/" + dir + "/sub/", sub.DirPathName);
        }

        [Fact]
        public void CreateFile_then_ReadFile_detects_the_charset()
        {
            client.CreateFile(dir, "u.txt", "안녕하세요 파일전송", true);
            Assert.Equal("안녕하세요 파일전송", client.ReadFile(dir, "u.txt"));

            string korean = "한글 텍스트 파일입니다. 대한민국 서울특별시 서초구";
            // This file is written as EUC-KR bytes (code page 51949) instead of a string. ReadFile
            // must still return the same Korean text, so the encoding is chosen when reading.
            client.CreateFileByStream(dir, "k.txt", Encoding.GetEncoding(51949).GetBytes(korean), true);
            Assert.Equal(korean, client.ReadFile(dir, "k.txt"));

            // 덮어쓰지 않으면 예전 내용이 남는다
            client.CreateFile(dir, "u.txt", "new", false);
            Assert.Equal("안녕하세요 파일전송", client.ReadFile(dir, "u.txt"));
            client.CreateFile(dir, "u.txt", "new", true);
            Assert.Equal("new", client.ReadFile(dir, "u.txt"));

            Assert.ThrowsAny<FaultException>(() => client.ReadFile(dir, "none.txt"));
        }

        [Fact]
        public void CreateFileByStream_then_ReadFileByStream_gives_the_same_bytes()
        {
            byte[] bytes = { 0, 1, 2, 250, 255 };
            client.CreateFileByStream(dir, "s.bin", bytes, true);
            // Bytes 250 and 255 must come back unchanged, which a UTF-8 text round trip would not
            // preserve.
            Assert.Equal(bytes, client.ReadFileByStream(dir, "s.bin"));
            Assert.ThrowsAny<FaultException>(() => client.ReadFileByStream(dir, "none.bin"));
        }

        [Fact]
        public void CopyFile_MoveFile_and_RemoveFile_change_the_listing()
        {
            client.CreateFile(dir, "a.txt", "a", true);
            // CopyFile takes the source path, a target folder and a target name. The copy folder
            // is not created beforehand.
            client.CopyFile(dir + "/a.txt", dir + "/copy", "b.txt", true);
            Assert.Equal(new[] { "b.txt" }, Names(dir + "/copy"));

            // This overload takes a full target path and an overwrite flag. The listing of dir
            // shows a.txt and c.txt but not the copy folder, because only files are listed.
            client.MoveFile(dir + "/copy/b.txt", dir + "/c.txt", true);
            Assert.Equal(new[] { "a.txt", "c.txt" }, Names(dir));
            Assert.Empty(Names(dir + "/copy"));

            // The three-argument overload takes a target folder and a new name instead.
            client.MoveFile(dir + "/c.txt", dir + "/moved", "d.txt");
            Assert.Equal(new[] { "d.txt" }, Names(dir + "/moved"));
            Assert.Equal(new[] { "a.txt" }, Names(dir));

            client.RemoveFile(dir, "a.txt");
            Assert.Empty(Names(dir));

            // 덮어쓰지 않으면 대상이 그대로 남고, 옮기기의 원본도 남는다
            client.CreateFile(dir, "a.txt", "a", true);
            client.CreateFile(dir, "x.txt", "x", true);
            // Neither call may throw. The reads below show that the copy left x.txt alone and the
            // move left both files as they were.
            client.CopyFile(dir + "/a.txt", dir, "x.txt", false);
            client.MoveFile(dir + "/a.txt", dir + "/x.txt", false);
            Assert.Equal("x", client.ReadFile(dir, "x.txt"));
            Assert.Equal("a", client.ReadFile(dir, "a.txt"));
        }
    }
}
