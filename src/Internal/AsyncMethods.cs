using System;
using System.IO;
using System.Reflection;
using Quatezo.IO;
using Quatezo.Net;

/// <summary>
/// The Ftp methods the Begin calls run, one field per method and overload.
/// </summary>
internal static class AsyncMethods
{
	/// <summary>
	/// All fields are filled when the class is first used. Each lookup matches the name and the
	/// exact parameter types in order, so an overload whose signature changes leaves its field null
	/// instead of failing here.
	/// </summary>
	internal static readonly MethodInfo GetUploadStreamMethod = GetFtpMethod("GetUploadStream", typeof(string), typeof(SeekOrigin), typeof(long));
	internal static readonly MethodInfo KeepAliveMethod = GetFtpMethod("KeepAlive");
	internal static readonly MethodInfo AuthenticateMethod = GetFtpMethod("Authenticate", typeof(string), typeof(string));
	internal static readonly MethodInfo UploadFileMethod = GetFtpMethod("UploadFile", typeof(string), typeof(string), typeof(long), typeof(long), typeof(long));
	internal static readonly MethodInfo UploadFileStreamMethod = GetFtpMethod("UploadFile", typeof(Stream), typeof(string), typeof(long), typeof(long));
	internal static readonly MethodInfo UploadUniqueFileMethod = GetFtpMethod("UploadUniqueFile", typeof(string));
	internal static readonly MethodInfo UploadUniqueFileStreamMethod = GetFtpMethod("UploadUniqueFile", typeof(Stream));
	internal static readonly MethodInfo ReadResponseMethod = GetFtpMethod("ReadResponse");
	internal static readonly MethodInfo SendCommandMethod = GetFtpMethod("SendCommand", typeof(string));

	/// <summary>
	/// Overloads of one name differ only in parameter types. The string[] form, the IFileInfo[]
	/// form and the pattern form with a third string must each be listed exactly.
	/// </summary>
	internal static readonly MethodInfo UploadFilesMethod = GetFtpMethod("UploadFiles", typeof(string), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo UploadFileListMethod = GetFtpMethod("UploadFiles", typeof(string), typeof(string[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo UploadFileInfosMethod = GetFtpMethod("UploadFiles", typeof(string), typeof(IFileInfo[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo UploadFilesPatternMethod = GetFtpMethod("UploadFiles", typeof(string), typeof(string), typeof(string));

	internal static readonly MethodInfo DownloadFilesMethod = GetFtpMethod("DownloadFiles", typeof(string), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo DownloadFileListMethod = GetFtpMethod("DownloadFiles", typeof(string), typeof(string[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo DownloadFileInfosMethod = GetFtpMethod("DownloadFiles", typeof(string), typeof(IFileInfo[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo DownloadFilesPatternMethod = GetFtpMethod("DownloadFiles", typeof(string), typeof(string), typeof(string));

	internal static readonly MethodInfo MoveFilesMethod = GetFtpMethod("MoveFiles", typeof(string), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo MoveFileInfosMethod = GetFtpMethod("MoveFiles", typeof(string), typeof(IFileInfo[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo MoveFileListMethod = GetFtpMethod("MoveFiles", typeof(string), typeof(string[]), typeof(string), typeof(TransferOptions));
	internal static readonly MethodInfo MoveFilesPatternMethod = GetFtpMethod("MoveFiles", typeof(string), typeof(string), typeof(string));
	/// <summary>
	/// The two-string MoveFiles overload, distinct from the pattern form with three strings.
	/// </summary>
	internal static readonly MethodInfo MoveDirectoryMethod = GetFtpMethod("MoveFiles", typeof(string), typeof(string));

	internal static readonly MethodInfo SetMultipleFilesPermissionsMethod = GetFtpMethod("SetMultipleFilesPermissions", typeof(string), typeof(FtpFilePermissions), typeof(bool), typeof(SearchCondition));
	internal static readonly MethodInfo SetMultipleFilesPermissionsModeMethod = GetFtpMethod("SetMultipleFilesPermissions", typeof(string), typeof(int), typeof(bool), typeof(SearchCondition));
	internal static readonly MethodInfo SetMultipleFilesPermissionsTextMethod = GetFtpMethod("SetMultipleFilesPermissions", typeof(string), typeof(string), typeof(bool), typeof(SearchCondition));

	/// <summary>
	/// GetMethod without binding flags finds only public methods.
	/// </summary>
	private static MethodInfo GetFtpMethod(string name, params Type[] parameterTypes)
	{
		return typeof(Ftp).GetMethod(name, parameterTypes);
	}
}
