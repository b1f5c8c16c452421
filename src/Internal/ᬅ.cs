using System;
using System.IO;
using System.Reflection;
using Quatezo.IO;
using Quatezo.Net;

/// <summary>
/// The Ftp methods the Begin calls run, one field per method and overload.
/// </summary>
internal static class ᬅ
{
	internal static readonly MethodInfo ce = M("GetUploadStream", typeof(string), typeof(SeekOrigin), typeof(long));
	internal static readonly MethodInfo cf = M("KeepAlive");
	internal static readonly MethodInfo cg = M("Authenticate", typeof(string), typeof(string));
	internal static readonly MethodInfo ch = M("UploadFile", typeof(string), typeof(string), typeof(long), typeof(long), typeof(long));
	internal static readonly MethodInfo ci = M("UploadFile", typeof(Stream), typeof(string), typeof(long), typeof(long));
	internal static readonly MethodInfo cj = M("UploadUniqueFile", typeof(string));
	internal static readonly MethodInfo ck = M("UploadUniqueFile", typeof(Stream));
	internal static readonly MethodInfo cl = M("ReadResponse");
	internal static readonly MethodInfo ᜠ = M("SendCommand", typeof(string));

	internal static readonly MethodInfo UploadFilesMethod = M("UploadFiles", typeof(string), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo UploadFileListMethod = M("UploadFiles", typeof(string), typeof(string[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo UploadFileInfosMethod = M("UploadFiles", typeof(string), typeof(IFileInfo[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo UploadFilesPatternMethod = M("UploadFiles", typeof(string), typeof(string), typeof(string));

	internal static readonly MethodInfo DownloadFilesMethod = M("DownloadFiles", typeof(string), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo DownloadFileListMethod = M("DownloadFiles", typeof(string), typeof(string[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo DownloadFileInfosMethod = M("DownloadFiles", typeof(string), typeof(IFileInfo[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo DownloadFilesPatternMethod = M("DownloadFiles", typeof(string), typeof(string), typeof(string));

	internal static readonly MethodInfo MoveFilesMethod = M("MoveFiles", typeof(string), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo MoveFileInfosMethod = M("MoveFiles", typeof(string), typeof(IFileInfo[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo MoveFileListMethod = M("MoveFiles", typeof(string), typeof(string[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo MoveFilesPatternMethod = M("MoveFiles", typeof(string), typeof(string), typeof(string));
	internal static readonly MethodInfo MoveDirectoryMethod = M("MoveFiles", typeof(string), typeof(string));

	internal static readonly MethodInfo SetMultipleFilesPermissions = M("SetMultipleFilesPermissions", typeof(string), typeof(FtpFilePermissions), typeof(bool), typeof(SearchCondition));
	internal static readonly MethodInfo SetMultipleFilesPermissions2 = M("SetMultipleFilesPermissions", typeof(string), typeof(int), typeof(bool), typeof(SearchCondition));
	internal static readonly MethodInfo SetMultipleFilesPermissions3 = M("SetMultipleFilesPermissions", typeof(string), typeof(string), typeof(bool), typeof(SearchCondition));

	private static MethodInfo M(string name, params Type[] parameterTypes)
	{
		return typeof(Ftp).GetMethod(name, parameterTypes);
	}
}
