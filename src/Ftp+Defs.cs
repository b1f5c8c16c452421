using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using System.Net.Security;
using System.Security;

using Quatezo.IO;

namespace Quatezo.Net
{
    #region FtpException

    /// <summary>
    /// The exception that is thrown when an FTP client encounters an error in its protocol handling.
    /// </summary>
    /// <example> 
    /// The following example demonstrates how to handle an <b>FtpException</b> exception.
    /// <code>
    /// using System;
    /// using Quatezo.Net;
    /// using System.Text;
    ///
    /// class MainClass
    /// {
    ///     public static void Main(string[] args)
    ///     {
    ///         Ftp client = new Ftp();
    ///         client.Connect("ftp.example.net");
    ///         try
    ///         {
    ///             client.Login("example", "123456");
    ///             client.CreateDirectory("noperm");
    ///         }
    ///         catch(FtpException e)
    ///         {
    ///             Console.WriteLine(
    ///                 String.Format("Error creating directory: {0}", e.Message));
    ///             return;
    ///         }
    ///         client.Close();
    ///     }
    /// }
    /// </code>
    /// </example>
    [Serializable]
    public class FtpException : Exception
    {
        /// <summary>
        /// transferred stays 0 unless it is set by the internal transfer constructor, copied from
        /// another FtpException, or restored by deserialization.
        /// </summary>
        private readonly FtpResponse response;
        private readonly FtpExceptionStatus status;
        private readonly long transferred;

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> class.
        /// </summary>
        public FtpException()
            : this("Unclassifiable FTP error.", null, FtpExceptionStatus.UnknownError)
        {
        }

        /// <summary>
        /// Keeps the status, response and transferred count of e, and wraps e as the inner
        /// exception.
        /// </summary>
        internal FtpException(FtpException e)
            : this(e, e.Message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> class with the <i>Code</i> and <i>InfoText</i> 
        /// represented by the specified <b>FtpResponse</b> object.
        /// </summary>
        public FtpException(FtpResponse response)
            : base(response.InfoText.Trim('.', ' ') + " (" + response.Code + ").")
        {
            // The message is InfoText with leading and trailing dots and spaces trimmed, plus the
            // code. For example, InfoText "File not found." with code 550 gives "File not found
            // (550).". This is the only public constructor that stores ProtocolError, because the
            // general constructor turns it into UnknownError.
            this.response = response;
            this.status = FtpExceptionStatus.ProtocolError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> class. 
        /// </summary>
        public FtpException(string message)
            : this(message, null, FtpExceptionStatus.UnknownError)
        {
        }

        internal FtpException(FtpException e, string message)
            : base(message, e)
        {
            // Fields are copied directly instead of going through the general constructor, so a
            // ProtocolError status survives the rewrap.
            this.status = e.Status;
            this.response = e.response;
            this.transferred = e.transferred;
        }

        /// <summary>
        /// Goes through the general constructor, so ProtocolError passed here becomes UnknownError.
        /// The socket exception becomes the inner exception.
        /// </summary>
        internal FtpException(SocketException e, FtpExceptionStatus status)
            : this(ProxySocketException.GetSocketExceptionMessage(e), e, status)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> with the specified values stored in the specified
        /// <see cref="SerializationInfo"/> and <see cref="StreamingContext"/> objects.
        /// </summary>
        public FtpException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // These key names must match the ones written in GetObjectData.
            this.status = (FtpExceptionStatus)info.GetValue("status", typeof(FtpExceptionStatus));
            this.response = (FtpResponse)info.GetValue("response", typeof(FtpResponse));
            this.transferred = info.GetInt64("transferred");            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> class.
        /// </summary>
        public FtpException(string message, FtpExceptionStatus status)
            : this(message, null, status)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> class.
        /// </summary>
        public FtpException(string message, Exception innerException)
            : this(message, innerException, FtpExceptionStatus.UnknownError)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpException"/> class.
        /// </summary>
        public FtpException(string message, Exception innerException, FtpExceptionStatus status)
            : base(message, innerException)
        {
            // Response is never set on this path, so a ProtocolError without a response cannot be
            // built here.
            if(status == FtpExceptionStatus.ProtocolError)
            {
                // ProtocolError is reserved for server FtpResponse
                this.status = FtpExceptionStatus.UnknownError;
            }
            else
            {
                this.status = status;
            }
        }

        /// <summary>
        /// The cast picks the public three-argument constructor, so status still goes through the
        /// ProtocolError check. Only then is the byte count stored.
        /// </summary>
        internal FtpException(string message, FtpException innerException, FtpExceptionStatus status, long transferred)
            : this(message, innerException, status)
        {
            this.transferred = transferred;
        }

        /// <summary>
        /// See <see cref="ISerializable.GetObjectData"/> for more information.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first. These three keys are the ones the serialization
            // constructor reads back.
            base.GetObjectData(info, context);
            info.AddValue("status", this.status);
            info.AddValue("response", this.response);
            info.AddValue("transferred", this.transferred);
        }

        internal WebException ToWebException()
        {
            WebExceptionStatus status;
            // Statuses without a case, UnknownError and AsyncCallError among them, map to
            // RequestCanceled.
            switch(this.status)
            {
                case FtpExceptionStatus.ConnectionFailed:
                    status = WebExceptionStatus.ConnectFailure;
                    break;
                case FtpExceptionStatus.ConnectionClosed:
                    status = WebExceptionStatus.ConnectionClosed;
                    break;
                case FtpExceptionStatus.UnknownHost:
                    status = WebExceptionStatus.NameResolutionFailure;
                    break;
                case FtpExceptionStatus.NotFinished:
                    status = WebExceptionStatus.Pending;
                    break;
                case FtpExceptionStatus.ProtocolError:
                    status = WebExceptionStatus.ProtocolError;
                    break;
                case FtpExceptionStatus.ReceiveFailed:
                    status = WebExceptionStatus.ReceiveFailure;
                    break;
                case FtpExceptionStatus.SendFailed:
                    status = WebExceptionStatus.SendFailure;
                    break;
                case FtpExceptionStatus.InvalidResponse:
                    status = WebExceptionStatus.ServerProtocolViolation;
                    break;
                case FtpExceptionStatus.Timeout:
                    status = WebExceptionStatus.Timeout;
                    break;
                default:
                    status = WebExceptionStatus.RequestCanceled;
                    break;
            }
            // For AsyncCallError, this exception is skipped and its inner exception is wrapped
            // directly. Every other status wraps this exception. No WebResponse is attached either
            // way.
            if(this.status == FtpExceptionStatus.AsyncCallError)
            {
                return new WebException(this.Message, this.InnerException, status, null);
            }
            return new WebException(this.Message, this, status, null);
        }

        /// <summary>
        /// If this exception was caused by the FTP server, gets <see cref="FtpResponse"/> that have caused the exception to 
        /// be thrown, otherwise returns <b>null</b>.
        /// </summary>
        public FtpResponse Response
        {
            get
            {
                return this.response;
            }
        }

        /// <summary>
        /// Gets the status of the exception. 
        /// </summary>
        public FtpExceptionStatus Status
        {
            get
            {
                return this.status;
            }
        }
    }

    #endregion // FtpException

    #region FtpFileInfo

    /// <summary>
    /// Represents remote FTP file information.
    /// </summary>
    /// <example>
    /// The following example shows how to get remote FTP file information.
    /// <code>
    /// using System;
    /// using Quatezo.Net;
    ///
    /// class MainClass
    /// {
    ///     public static void Main(string[] args)
    ///     {
    ///         using(Ftp client = new Ftp())
    ///         {
    ///             client.Connect("ftp.example.net");
    ///             client.Login("example", "123456");
    ///             Console.WriteLine("File information for testfile.zip:");
    ///             FtpFileInfo info = client.GetFileInfo("testfile.zip");
    ///             Console.WriteLine("Name:          {0}", info.Name);
    ///             Console.WriteLine("FullName:      {0}", info.FullName);
    ///             Console.WriteLine("Size:          {0}", info.Length);
    ///             Console.WriteLine("LastWriteTime: {0}", info.LastWriteTime);
    ///             client.Disconnect();
    ///         }
    ///     }
    /// }
    /// </code>
    /// </example>
    [Serializable]
    public class FtpFileInfo : IFileInfo
    {
        /// <summary>
        /// os, rawFullName and shortName can change after construction through System, FullName and
        /// UpdateFullName. The other fields are fixed.
        /// </summary>
        private readonly DateTime lastModified;
        private readonly long size;
        private readonly string symlinkPath;
        private FtpFileOs os;
        private readonly FtpFileType type;
        private readonly string longName;
        private readonly string permissions;
        private readonly FtpFilePermissions permissionsEnum;
        private readonly string owner;
        private readonly string group;
        private readonly FileAttributes attributes;
        private readonly FileSystem sourceFileSystem;
        private string rawFullName;
        private string shortName;

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpFileInfo"/> class which represents FTP file information 
        /// specified by <i>filename</i>, <i>size</i>, <i>type</i> and <i>lastWriteTime</i> parameters.
        /// </summary>
        public FtpFileInfo(Ftp fileSystem, string fullName, string filename, long size, FtpFileType type, DateTime lastWriteTime)
            : this(fileSystem, fullName, filename, size, type, lastWriteTime, null, null, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpFileInfo"/> class which represents FTP file information 
        /// specified by <i>filename</i>, <i>size</i>, <i>isDir</i> and <i>lastModified</i> parameters.
        /// </summary>
        public FtpFileInfo(Ftp fileSystem, string fullName, string filename, long size, FtpFileType type, DateTime lastModified, 
            string symlinkPath, string group, string owner, string permissions)
        {
            // fileSystem is not checked, so FileSystem may be null.
            this.sourceFileSystem = fileSystem;            
            // The public constructors always leave the OS as Unknown. The internal overload sets
            // it afterwards.
            this.os = FtpFileOs.Unknown;

            if(filename == null)
            {
                throw new ArgumentNullException("filename");
            }
            if(filename.Length == 0)
            {
                throw new ArgumentException("File name cannot be empty.", filename);
            }

            if(fullName == null)
            {
                throw new ArgumentNullException("fullName");
            }
            if(fullName.Length == 0)
            {
                throw new ArgumentException("Full name cannot be empty.", fullName);
            }

            // A symlink path may be null but not empty.
            if(symlinkPath != null && symlinkPath.Length == 0)
            {
                throw new ArgumentException("Symlink path cannot be empty.", symlinkPath);
            }

            if(size < 0)
            {
                throw new ArgumentOutOfRangeException("size", size, "Argument is out of range of valid values.");
            }

            // Enum.IsDefined rejects numbers cast to FtpFileType that have no named member.
            if(!Enum.IsDefined(typeof(FtpFileType), type))
            {
                throw new ArgumentOutOfRangeException("type", type, "Argument is out of range of valid values.");
            }

            // A symlink must carry its target path. Other types may have one or not.
            if(type == FtpFileType.Symlink && symlinkPath == null)
            {
                throw new ArgumentNullException("symlinkPath");
            }

            this.shortName = filename;
            this.rawFullName = fullName;
            this.size = size;
            this.type = type;
            this.lastModified = lastModified;
            this.symlinkPath = symlinkPath;
            this.owner = owner;
            this.group = group;
            this.permissions = permissions;

            // parse file permissions
            if(!String.IsNullOrEmpty(permissions))
            {
                // Expects a listing-style string such as "-rwxr-x---". Index 0 is skipped, then
                // three groups of three follow for owner, group and others. Each group fills its
                // own 4-bit slot with the owner highest, so "-rwxr-x---" gives 0x700 | 0x50 = 0x750, whose hex digits are the octal mode SITE CHMOD sends.
                // Only the exact letters r, w and x set bits. Any other character leaves that bit
                // clear.
                try
                {
                    int fp = 0;
                    for(int i = 0; i < 3; i++)
                    {
                        if(permissions[i * 3 + 1] == 'r')
                        {
                            fp |= 4 << (8 - i * 4);
                        }
                        if(permissions[i * 3 + 2] == 'w')
                        {
                            fp |= 2 << (8 - i * 4);
                        }
                        if(permissions[i * 3 + 3] == 'x')
                        {
                            fp |= 1 << (8 - i * 4);
                        }
                    }
                    // Assigned only after all nine characters are read. A string shorter than ten
                    // characters throws inside the loop, the catch below swallows it, and
                    // permissionsEnum stays 0 rather than partly filled.
                    this.permissionsEnum = (FtpFilePermissions)fp;
                }
                catch
                {
                }
            }

            // IsDirectory reads type, so this has to stay after the type assignment above.
            this.attributes = FileAttributes.Normal;
            if(this.IsDirectory)
            {
                this.attributes |= FileAttributes.Directory;
            }
        }

        /// <summary>
        /// "!" is passed as the full name only to satisfy the non-empty check. FullName reads "!"
        /// until the internal setter or UpdateFullName replaces it.
        /// </summary>
        internal FtpFileInfo(Ftp fileSystem, string longName, FtpFileOs os, string rawFullName, string filename, long size,
            FtpFileType type, DateTime lastModified, string symlinkPath, string group, string owner, string permissions)
            : this(fileSystem, "!", filename, size, type, lastModified, symlinkPath, group, owner, permissions)
        {
            this.os = os;
            this.longName = longName;
        }

        internal static FtpFileInfo GetFileInfo(Ftp conn, string path)
        {
            // List is the listing command used when none is given.
            return GetFileInfo(conn, path, FtpListingCommand.List);
        }

        internal static FtpFileInfo GetFileInfo(Ftp conn, string path, FtpListingCommand listingCommand)
        {
            FtpFileInfo info = FtpParseProvider.GetFileInfo(conn, path, listingCommand);
            return info;
        }

        /// <summary>
        /// See <see cref="Object.ToString"/> for more information.
        /// </summary>
        public override string ToString()
        {
            return shortName;
        }

        /// <summary>
        /// Returns <b>true</b> if the name of this <see cref="FtpFileInfo"/> matches the specified expression.
        /// </summary>
        /// <param name="pattern">
        /// Search pattern with wildcard characters.
        /// </param>
        /// <remarks>
        /// <para>
        /// This method checks if the name of this <b>FtpFileInfo</b> object, i.e. the value that is returned by
        /// <see cref="FtpFileInfo.Name"/> property matches the specified wildcard expression.
        /// </para>
        /// <para>
        /// A wildcard character '*' is a substitute for zero or more characters and a wildcard character '?' is
        /// a substitute for exactly one character.
        /// </para>
        /// </remarks>
        /// <example>
        /// The following example shows how to recursively search directories of an FTP server.
        /// <code>
        /// using System;
        /// using Quatezo.Net;
        /// using Quatezo.IO;
        /// using System.Collections.Generic;
        /// 
        /// class SearchDemo
        /// {
        ///     public static void Main(string[] args)
        ///     {
        ///         Ftp client = new Ftp();
        ///         client.Connect("ftp.example.net");
        ///         client.Login("username", "password");
        /// 
        ///         client.ListingCommand = FtpListingCommand.ListStat;
        ///         FtpFileInfo[] finfos = client.GetFileSystemInfos("/pub");
        ///         List&lt;FtpFileInfo&gt; filesFound = new List&lt;FtpFileInfo&gt;();
        ///         foreach(FtpFileInfo finfo in finfos)
        ///         {
        ///             if(finfo.Matches("*.zip"))
        ///             {
        ///                 filesFound.Add(finfo);
        ///             }
        ///         }
        ///         foreach(FtpFileInfo f in filesFound)
        ///         {
        ///             Console.WriteLine(f.FullName);
        ///         }
        ///         client.Disconnect();
        ///     }
        /// }
        /// </code>
        /// </example>
        public bool Matches(string pattern)
        {
            // The pattern is the receiver of Like and Name is the value tested against it.
            return pattern.Like(Name);
        }

        /// <summary>
        /// Returns <b>true</b> if the name of this <see cref="FtpFileInfo"/> matches the specified expression.
        /// </summary>
        /// <param name="pattern">Search pattern with wildcard characters.</param>
        /// <param name="ignoreCase"><b>true</b> to compare the path case-insensitively, <b>false</b> to compare the
        /// path case-sensitively.</param>
        public bool Matches(string pattern, bool ignoreCase)
        {
            return pattern.Like(Name, ignoreCase);
        }

        /// <summary>
        /// Returns <b>true</b> if the file information matches the specified name search criteria and file
        /// information search criteria.
        /// </summary>
        /// <param name="conditions">
        /// Condition(s) to be satisfied. This object is created by the calling of client's method.
        /// </param>
        public bool Matches(SearchCondition conditions)
        {
            // A null condition matches every entry.
            return conditions == null || conditions.Matches(this);
        }

        /// <summary>
        /// When overridden in a derived class, indicates if this instance represents either a file system directory.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return this.type == FtpFileType.Directory;
            }
        }

        /// <summary>
        /// When overridden in a derived class, indicates if this instance represents either a file system file.
        /// </summary>
        public bool IsFile
        {
            get
            {
                return this.type == FtpFileType.File;
            }
        }

        /// <summary>
        /// Indicates if this instance represents a symbolic link.
        /// </summary>
        /// <remarks>
        /// <see cref="Quatezo.Net.Ftp.ListingCommand"/> must be set to either <b>ListStat</b> (default) or <b>List</b>,
        /// otherwise link information will not be available.
        /// </remarks>
        public bool IsSymlink
        {
            get
            {
                return this.type == FtpFileType.Symlink;
            }
        }

        /// <summary>
        /// Gets operation system information for this directory listing.
        /// </summary>
        public FtpFileOs System
        {
            get
            {
                return this.os;
            }
            internal set
            {
                this.os = value;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the time when the current file system entry was last written to.
        /// </summary>
        public DateTime LastWriteTime
        {
            get
            {
                return lastModified;
            }
        }

        /// <summary>
        /// Creation and access times are not kept, so both of these always throw with status
        /// NotSupported.
        /// </summary>
        DateTime IFileInfo.CreationTime
        {
            get
            {
                throw new FileOperationException("The '{0}' operation is not supported.", 
                    FileOperationExceptionStatus.NotSupported);
            }
        }
        DateTime IFileInfo.LastAccessTime
        {
            get
            {
                throw new FileOperationException("The '{0}' operation is not supported.",
                    FileOperationExceptionStatus.NotSupported);
            }
        }
        bool IFileInfo.IsArchiveItem
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the name of the file, link or directory.
        /// </summary>       
        public string Name
        {
            get
            {
                return shortName;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the name of the file, link or directory.
        /// </summary>       
        public string FullName
        {
            get
            {
                return rawFullName;
            }
            internal set
            {
                rawFullName = value;
            }
        }

        /// <summary>
        /// Updates <b>FullName</b> property with specified <i>fullName</i> and changes <i>Name</i> property 
        /// value to have the changes.
        /// </summary>
        void IFileInfo.UpdateFullName(string fullName)
        {
            // Name is recomputed from the new path with GetRemoteFileName, so the two names stay
            // consistent.
            rawFullName = fullName;
            shortName = FileSystemPath.GetRemoteFileName(rawFullName);
        }

        /// <summary>
        /// Gets a file system item of the current <see cref="Quatezo.IO.IFileInfo"/>. 
        /// This property may return <b>null</b> if the file system item properties
        /// are initialized manually.
        /// </summary>
        public FileSystem FileSystem
        {
            get
            {
                return sourceFileSystem;
            }
        }

        /// <summary>
        /// Gets attributes of the file or directory. 
        /// 
        /// <example> 
        /// The following example verifies whether entry is a directory.
        /// <code>
        /// FtpFileInfo[] info = client.GetFileSystemInfos("/pub");
        /// foreach(FtpFileInfo i in info)
        /// {
        ///     if((i.Attributes &amp; FileAttributes.Directory) == FileAttributes.Directory)
        ///     {
        ///         Console.WriteLine("This is a directory entry!");
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        public FileAttributes Attributes
        {
            get
            {
                return attributes;
            }
        }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        public long Length
        {
            get
            {
                return size;
            }
        }

        /// <summary>
        /// Gets the path of the symlink if defined, <b>null</b> otherwise.
        /// </summary>
        public string SymlinkPath
        {
            get
            {
                return symlinkPath;
            }
        }

        /// <summary>
        /// Gets the type of the item (file, directory, etc.).
        /// </summary>
        public FtpFileType Type
        {
            get
            {
                return this.type;
            }
        }

        /// <summary>
        /// Gets the user group of the item. This value cannot be <b>null</b> but can be <see cref="String.Empty"/>.
        /// </summary>
        public string Group
        {
            get
            {
                return group;
            }
        }

        /// <summary>
        /// Returns raw directory listing entry of this instance.
        /// </summary>
        public string LongName
        {
            get
            {
                return longName;
            }
        }

        /// <summary>
        /// Gets the file permissions of the item: rwxrwxrwx. This value cannot be <b>null</b> but can be <see cref="String.Empty"/>.
        /// </summary>
        public string FilePermissions
        {
            get
            {
                return this.permissions;
            }
        }

        /// <summary>
        /// Gets the file permissions of the item. Unsupported modes are silently ignored.
        /// </summary>
        public FtpFilePermissions FilePermissionsEnum
        {
            get
            {
                return permissionsEnum;
            }
        }

        /// <summary>
        /// Gets the owner of the item. This value cannot be <b>null</b> but can be <see cref="String.Empty"/>.
        /// </summary>
        public string Owner
        {
            get
            {
                return owner;
            }
        }
    }

    #endregion // FtpFileInfo
}
