/*
 * Declares the WCF contract for file work on a remote store: streamed download and upload, listing
 * files and folders, reading and writing whole files as text or byte arrays, copying, moving,
 * folder maintenance, a user name and password check, and one call that takes file bytes and
 * returns a string. Download and upload use message contracts, so the file travels as a Stream in
 * the body while its name, length and folder travel as headers. The listing calls return lists of
 * small data contracts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GST.Business
{
    /// <summary>
    /// FileTranfer 서비스 계약 (Blob 저장소 파일 처리)
    /// </summary>
    [ServiceContract]
    public interface IFileTransferService
    {
        [OperationContract]
        RemoteFileInfo DownloadFile(DownloadRequest request);

        [OperationContract]
        UploadFileResponse UploadFile(RemoteFileInfo request);

        [OperationContract]
        List<ServerFileInfo> GetRemoteFileInfo(string RemoteLocation);

        [OperationContract]
        List<ServerDirectoryInfo> GetRemoteDirectoryInfo(string RemoteLocation);

        [OperationContract]
        void RemoveFile(string DirectoryName, string FileName);

        [OperationContract]
        void CreateFile(string DirectoryName, string FileName, string Contents, bool IsOverWrite);

        [OperationContract]
        string ReadFile(string DirectoryName, string FileName);

        [OperationContract]
        byte[] ReadFileByStream(string DirectoryName, string FileName);

        [OperationContract]
        void CreateFileByStream(string DirectoryName, string FileName, byte[] Contents, bool IsOverWrite);

        [OperationContract]
        void CopyFile(string SourceFileName, string TargetDirectory, string TargetFileName, bool IsOverWrite);

        /// <summary>
        /// Operation names must be unique within a WCF contract, so the two MoveFile overloads are
        /// published as MoveFile and MoveFileToDirectory.
        /// </summary>
        [OperationContract(Name = "MoveFile")]
        void MoveFile(string SourceFileName, string TargetFileName, bool IsOverWrite);

        [OperationContract(Name = "MoveFileToDirectory")]
        void MoveFile(string SourceFileName, string TargetDirectory, string TargetFileName);

        [OperationContract]
        void CreateFolder(string ParentDirectoryName, string DirectoryName);

        [OperationContract]
        void DeleteFolder(string DirectoryName);

        [OperationContract]
        void RenameFolder(string ParentDirectoryName, string OldDirectoryName, string NewDirectoryName);

        [OperationContract]
        bool UserAuthentication(string UserName, string Password);

        [OperationContract]
        string getXmlForTaxFile(byte[] Contents);
    }

    /// <summary>
    /// Message contract whose body is just the file name.
    /// </summary>
    [MessageContract]
    public class DownloadRequest
    {
        [MessageBodyMember]
        public string FileName;
    }

    [MessageContract]
    public class RemoteFileInfo : IDisposable
    {
        /// <summary>
        /// When a message contract has a Stream body member, the body can hold only that stream, so
        /// the other fields go in headers; MustUnderstand requires the receiver to process each
        /// header or reject the message.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public long Length;

        [MessageHeader(MustUnderstand = true)]
        public string DirectoryName;

        /// <summary>
        /// Whoever receives this object owns the stream and should dispose it.
        /// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream FileByteStream;

        public void Dispose()
        {
            // Closing and then nulling the stream makes a second Dispose do nothing.
            if (FileByteStream != null)
            {
                FileByteStream.Close();
                FileByteStream = null;
            }
        }
    }

    /// <summary>
    /// Has no members, so the reply to UploadFile carries an empty body.
    /// </summary>
    [MessageContract]
    public class UploadFileResponse
    {
    }

    /// <summary>
    /// Only the DataMember properties are serialized.
    /// </summary>
    [DataContract]
    public class ServerFileInfo
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public long Length { get; set; }
    }

    [DataContract]
    public class ServerDirectoryInfo
    {
        [DataMember]
        public string DirName { get; set; }

        [DataMember]
        public string DirPathName { get; set; }
    }
}
