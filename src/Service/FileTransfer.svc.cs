/*
 * Exposes a WCF service that stores, lists, reads, copies and moves files as block blobs in one
 * Azure Storage container, treating slash-separated blob names as folder paths. Each operation
 * builds a fresh storage account and container reference from the static settings fields, turns
 * the caller's path into forward-slash form, then works on a single blob or on one listing level.
 * Most operations catch every exception and rethrow it as a FaultException carrying only the
 * message. The file listing returns null instead, and the folder listing lets exceptions pass.
 * Moves copy on the server side, poll until the copy settles, then delete the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Configuration;
using System.Data.SqlClient;
using System.Xml.Serialization;
using Ude;

using GST.Business;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;


namespace Service
{
    /// <summary>
    /// PerCall creates a new instance for every request, and the class keeps no instance state
    /// because all storage settings are static. Exception details are not sent to clients, so
    /// callers see only the messages the methods put into FaultException.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class FileTranfer : IFileTransferService
    {
        /// <summary>
        /// Read once in the static initializer. If the setting is absent, ToString on null throws,
        /// the type fails to initialize, and every call into the service then fails.
        /// </summary>
        static string storage_name = System.Configuration.ConfigurationManager.AppSettings["STORAGE_NAME"].ToString();
        static string storage_key = System.Configuration.ConfigurationManager.AppSettings["STORAGE_KEY"].ToString();
        /// <summary>
        /// Placeholders {0} and {1} take the account name and key in
        /// CreateStorageAccountFromConnectionString; the protocol is fixed to HTTPS.
        /// </summary>
        static string storage_conn = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";
        /// <summary>
        /// Every blob this service touches lives in this one container. Directory names passed by
        /// callers become name prefixes inside it, not separate containers.
        /// </summary>
        static string ContainerName = "fileroot";

        /// <summary>
        /// The catch clauses rethrow unchanged, so a malformed name or key surfaces as
        /// FormatException or ArgumentException. The public methods then wrap that in a
        /// FaultException, except GetRemoteFileInfo (null) and GetRemoteDirectoryInfo (no catch).
        /// </summary>
        private static CloudStorageAccount CreateStorageAccountFromConnectionString(String name, String key)
        {

            string conn = String.Format(storage_conn, name, key);
            CloudStorageAccount storageAccount;
            try
            {
                storageAccount = CloudStorageAccount.Parse(conn);
            }
            catch (FormatException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            return storageAccount;
        }


        #region FileTransfer

        /// <summary>
        /// Buffers the whole blob in memory and returns it as a stream. A missing blob raises
        /// FileNotFoundException, which the catch converts to a FaultException with the message
        /// only.
        /// </summary>
        public RemoteFileInfo DownloadFile(DownloadRequest request)
        {
            Stream stream = null;

            try
            {
                // Backslashes become slashes and a doubled slash collapses, so docs\a.txt and
                // docs//a.txt both become docs/a.txt.
                string s_filename = request.FileName.Replace("\\", "/").Replace("//", "/");

                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);


                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(s_filename);



                // Checked first so a missing name reports the not-found message instead of a
                // storage error from DownloadToStream.
                if (!blockBlob.Exists())
                    throw new FileNotFoundException("File not found", s_filename);



                stream = new MemoryStream();
                blockBlob.DownloadToStream(stream);
                // The download leaves the position at the end; without rewinding, whoever reads
                // FileByteStream would get zero bytes.
                stream.Position = 0;

                RemoteFileInfo fileInfoObj = new RemoteFileInfo();
                // Echoes the caller's original name, not the normalized blob name. The stream is
                // not closed here; it travels out with the response.
                fileInfoObj.FileName = request.FileName;
                fileInfoObj.Length = stream.Length;
                fileInfoObj.FileByteStream = stream;
                return fileInfoObj;

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {

            }
        }


        public UploadFileResponse UploadFile(RemoteFileInfo request)
        {
            try
            {

                // The slash is appended before normalizing, so a directory that already ends in a
                // separator still yields exactly one. Example: docs\ becomes docs\/, then docs//,
                // then docs/. An empty directory gives just /, so the blob name starts with a
                // slash.
                string DirectoryName = request.DirectoryName + "/";
                DirectoryName = DirectoryName.Replace("\\", "/").Replace("//", "/");


                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);

                // Creates the container on first upload, so writes also work against a storage
                // account that has no container yet.
                cloudblobcontainer.CreateIfNotExists();



                // DirectoryName already ends with a slash, so Path.Combine adds no separator:
                // docs/ and a.txt give docs/a.txt.
                string filename = Path.Combine(DirectoryName, request.FileName);
                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(filename);

                // An existing blob is deleted before the upload, so the name is briefly absent
                // between Delete and UploadFromStream.
                if (blockBlob.Exists())
                {
                    blockBlob.Delete();
                }

                // Uploads from the request stream's current position to its end.
                blockBlob.UploadFromStream(request.FileByteStream);





                return new UploadFileResponse();

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Lists only the blobs directly under the given folder. Any error returns null, so callers
        /// must tell null (failure) apart from an empty list (no files).
        /// </summary>
        public List<ServerFileInfo> GetRemoteFileInfo(string RemoteLocation)
        {
            try
            {




                RemoteLocation += "/";
                RemoteLocation = RemoteLocation.Replace("\\", "/").Replace("//", "/");

                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();

                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);

                // Without flat listing, this yields the blobs at this level plus one
                // CloudBlobDirectory per immediate subfolder.
                var blobs = cloudblobcontainer.ListBlobs(RemoteLocation);

                // Keeps only block blobs, dropping the directory entries and any page or append
                // blobs.
                var blobList = blobs.Where(b => b is CloudBlockBlob).ToList();

                List<ServerFileInfo> remotefileslist = new List<ServerFileInfo>();
                foreach (CloudBlockBlob blob in blobList)
                {
                    remotefileslist.Add(new ServerFileInfo()
                    {
                        FileName = Path.GetFileName(blob.Uri.LocalPath),
                        Length = blob.Properties.Length
                    });

                }
                return remotefileslist;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes DirectoryName/FileName if it is present; a missing blob is not an error.
        /// </summary>
        public void RemoveFile(string DirectoryName, string FileName)
        {

            try
            {
                

                    string DirectoryName2 = DirectoryName + "/";
                    DirectoryName2 = DirectoryName2.Replace("\\", "/").Replace("//", "/");


                    //Blob 처리
                    CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                    CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                    CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);

                    string filename = Path.Combine(DirectoryName2, FileName);
                    CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(filename);

                    if (blockBlob.Exists())
                    {
                        blockBlob.Delete();
                    }
               
            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Writes Contents as a text blob. When the blob exists and IsOverWrite is false, the call
        /// returns without writing and gives the caller no sign that nothing was written.
        /// </summary>
        public void CreateFile(string DirectoryName, string FileName, string Contents, bool IsOverWrite)
        {
            try
            {

                string DirectoryName2 = DirectoryName + "/";
                DirectoryName2 = DirectoryName2.Replace("\\", "/").Replace("//", "/");


                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);

                cloudblobcontainer.CreateIfNotExists();


                string filename = Path.Combine(DirectoryName2, FileName);
                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(filename);

                if (blockBlob.Exists())
                {
                    if (IsOverWrite)
                    {
                        blockBlob.Delete();
                    }
                    else
                        return;
                }

                // UploadText encodes the string with the storage library's default text encoding.
                blockBlob.UploadText(Contents);

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Downloads the blob, guesses its text encoding with the Ude charset detector, and decodes
        /// the bytes with it. A missing blob raises a FaultException.
        /// </summary>
        public string ReadFile(string DirectoryName, string FileName)
        {
            try
            {
                string DirectoryName2 = DirectoryName + "/";
                DirectoryName2 = DirectoryName2.Replace("\\", "/").Replace("//", "/");

                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);
                // Runs even on this read path, so a read against an account with no container
                // creates the container before reporting the file missing.
                cloudblobcontainer.CreateIfNotExists();


                string filename = Path.Combine(DirectoryName2, FileName);
                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(filename);

                if (blockBlob.Exists())
                {
                    MemoryStream stream = new MemoryStream();

                    blockBlob.DownloadToStream(stream);
                    stream.Position = 0;


                    CharsetDetector cdet = new CharsetDetector();
                    // Feed reads the stream to its end. DataEnd finishes detection and sets
                    // Charset, or leaves it null when no guess is made.
                    cdet.Feed(stream);
                    cdet.DataEnd();
                    string contents = "";

                    if (cdet.Charset != null)
                    {
                        // GetEncoding throws for a charset name the platform does not know, and
                        // the catch turns that into a FaultException.
                        contents = StreamToString(stream, Encoding.GetEncoding(cdet.Charset));
                    }
                    else
                    {
                        // Encoding.Default is the system's ANSI code page on .NET Framework.
                        contents = StreamToString(stream, Encoding.Default);
                    }
                    // StreamToString already disposed its reader and with it the stream; closing a
                    // MemoryStream a second time has no effect.
                    stream.Close();

                    return contents;
                }
                // Reached only when the blob does not exist. The catch below rewraps this fault
                // with the same message.
                throw new FaultException("파일이 존재하지 않습니다.");
            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Rewinds before reading because callers such as ReadFile pass a stream that charset
        /// detection has already read to the end. Disposing the reader also closes the stream, so
        /// the stream cannot be used after this call.
        /// </summary>
        public static string StreamToString(Stream stream, Encoding encoding)
        {
            stream.Position = 0;
            using (var reader = new StreamReader(stream, encoding))
            { return reader.ReadToEnd(); }
        }

        #region 파일 스트림으로 2012.09.01
        /// <summary>
        /// Returns the immediate subfolders of RemoteLocation. Unlike the file listing it has no
        /// catch, so storage errors propagate and clients receive only a generic fault.
        /// </summary>
        public List<ServerDirectoryInfo> GetRemoteDirectoryInfo(string RemoteLocation)
        {
            RemoteLocation += "/";
            RemoteLocation = RemoteLocation.Replace("\\", "/").Replace("//", "/");

            //Blob 처리
            CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
            CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();

            CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);

            var blobs = cloudblobcontainer.ListBlobs(RemoteLocation);
            var blobList = blobs.Where(b => b is CloudBlobDirectory).ToList();
                       
            List<ServerDirectoryInfo> remotedirlist = new List<ServerDirectoryInfo>();
            foreach (CloudBlobDirectory blob in blobList)
            {
                // For the directory path /fileroot/docs/sub/, GetDirectoryName drops the trailing
                // separator and GetFileName then yields sub. DirPathName keeps the full path,
                // including the container segment.
                remotedirlist.Add(new ServerDirectoryInfo()
                {
                    DirName = Path.GetFileName(Path.GetDirectoryName(blob.Uri.LocalPath)),
                    DirPathName = blob.Uri.LocalPath
                });
            }


            return remotedirlist;

        }


        /// <summary>
        /// Returns the blob's bytes. A missing blob raises a FaultException, so the initial empty
        /// array is never returned.
        /// </summary>
        public byte[] ReadFileByStream(string DirectoryName, string FileName)
        {

            byte[] bcontents = new byte[0];

            try
            {
                string DirectoryName2 = DirectoryName + "/";
                DirectoryName2 = DirectoryName2.Replace("\\", "/").Replace("//", "/");

                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);
                cloudblobcontainer.CreateIfNotExists();


                string filename = Path.Combine(DirectoryName2, FileName);
                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(filename);

                if (blockBlob.Exists())
                {


                    // The buffer is sized from Properties.Length as filled in by the Exists call,
                    // and DownloadToByteArray then fills it starting at offset 0.
                    bcontents = new byte[blockBlob.Properties.Length];
                    blockBlob.DownloadToByteArray(bcontents, 0);
                    


                }
                else
                {
                    throw new FaultException("파일이 존재하지 않습니다.");
                }

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {

            }
            return bcontents;

        }
        /// <summary>
        /// Byte-array counterpart of CreateFile with the same overwrite rule. A null Contents
        /// throws on Length and becomes a FaultException.
        /// </summary>
        public void CreateFileByStream(string DirectoryName, string FileName, byte[] Contents, bool IsOverWrite)
        {
            try
            {

                string DirectoryName2 = DirectoryName + "/";
                DirectoryName2 = DirectoryName2.Replace("\\", "/").Replace("//", "/");


                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);

                cloudblobcontainer.CreateIfNotExists();


                string filename = Path.Combine(DirectoryName2, FileName);
                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(filename);

                if (blockBlob.Exists())
                {
                    if (IsOverWrite)
                    {
                        blockBlob.Delete();
                    }
                    else
                        return;
                }

                blockBlob.UploadFromByteArray(Contents, 0, Contents.Length);



            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Starts a server-side copy of the source blob to TargetDirectory/TargetFileName. A
        /// missing source, or an existing target when IsOverWrite is false, returns silently.
        /// </summary>
        public void CopyFile(string SourceFileName, string TargetDirectory, string TargetFileName, bool IsOverWrite)
        {
            try
            {


                string SourceFileName2 = SourceFileName.Replace("\\", "/").Replace("//", "/");

                string TargetDirectory2 = TargetDirectory + "/";
                TargetDirectory2 = TargetDirectory2.Replace("\\", "/").Replace("//", "/");

                string TargetFileName2 = Path.Combine(TargetDirectory2, TargetFileName);


                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);


                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(SourceFileName2);
                if (!blockBlob.Exists())
                    return;

                CloudBlockBlob targetblockBlob = cloudblobcontainer.GetBlockBlobReference(TargetFileName2);
                if (!IsOverWrite && targetblockBlob.Exists())
                    return;

                // StartCopy only schedules the copy. This method does not wait, unlike MoveFile,
                // so the target may still be pending when the call returns.
                targetblockBlob.StartCopy(blockBlob);

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Both names are full blob paths, normalized the same way as elsewhere. A missing source,
        /// or an existing target kept because IsOverWrite is false, ends the call without an error.
        /// </summary>
        public void MoveFile(string SourceFileName, string TargetFileName, bool IsOverWrite)
        {
            try
            {

                string SourceFileName2 = SourceFileName.Replace("\\", "/").Replace("//", "/");

                string TargetFileName2 = TargetFileName.Replace("\\", "/").Replace("//", "/");


                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);


                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(SourceFileName2);
                if (!blockBlob.Exists())
                    return;

                CloudBlockBlob targetblockBlob = cloudblobcontainer.GetBlockBlobReference(TargetFileName2);
                if (!IsOverWrite && targetblockBlob.Exists())
                    return;

                targetblockBlob.StartCopy(blockBlob);
                // Blocks this request thread, polling, until the copy leaves the pending state.
                WaitForCopy(targetblockBlob);

                blockBlob.Delete();

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Overload that takes a target directory. It has no overwrite flag and copies over any
        /// existing target blob.
        /// </summary>
        public void MoveFile(string SourceFileName, string TargetDirectory, string TargetFileName)
        {
            try
            {

                string SourceFileName2 = SourceFileName.Replace("\\", "/").Replace("//", "/");

                string TargetDirectory2 = TargetDirectory + "/";
                TargetDirectory2 = TargetDirectory2.Replace("\\", "/").Replace("//", "/");

                string TargetFileName2 = Path.Combine(TargetDirectory2, TargetFileName);


                //Blob 처리
                CloudStorageAccount storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                CloudBlobClient cloudblobclient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer cloudblobcontainer = cloudblobclient.GetContainerReference(ContainerName);


                CloudBlockBlob blockBlob = cloudblobcontainer.GetBlockBlobReference(SourceFileName2);
                if (!blockBlob.Exists())
                    return;

                CloudBlockBlob targetblockBlob = cloudblobcontainer.GetBlockBlobReference(TargetFileName2);
                targetblockBlob.StartCopy(blockBlob);
                WaitForCopy(targetblockBlob);

                blockBlob.Delete();

            }
            catch (Exception exp)
            {
                throw new FaultException(exp.Message);
            }
            finally
            {
            }
        }

        // 복사가 끝날 때까지 기다린다 (실패하면 원본을 지우지 않도록 예외)
        private static void WaitForCopy(CloudBlockBlob targetblockBlob)
        {
            // FetchAttributes refreshes CopyState from the service every 500 ms, and the loop ends
            // only when the status leaves Pending.
            while (targetblockBlob.CopyState.Status == CopyStatus.Pending)
            {
                System.Threading.Thread.Sleep(500);
                targetblockBlob.FetchAttributes();
            }
            if (targetblockBlob.CopyState.Status != CopyStatus.Success)
                throw new Exception("파일 복사에 실패했습니다.");
        }

        public void CreateFolder(string ParentDirectoryName, string DirectoryName)
        {

        }

        public void DeleteFolder(string DirectoryName)
        {

        }

        public void RenameFolder(string ParentDirectoryName, string OldDirectoryName, string NewDirectoryName)
        {
        }
        #endregion


        #endregion


        #region 문서보안

        public bool UserAuthentication(string UserName, string Password)
        {

            bool IsBuyer = false;

            return IsBuyer;
        }

        #endregion

        #region 세금계산서 서식 처리

        public string getXmlForTaxFile(byte[] Contents)
        {
            string xmlInfo = "";

            return xmlInfo;
        }

        #endregion
    }
}
