using System;
using System.Collections.Generic;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// Path rules for remote paths ('/' separated; '\' is accepted as a separator too) and the
	/// argument checks for local and remote paths.
	/// </summary>
	public static class FileSystemPath
	{
		public static readonly char DirectorySeparatorChar = '/';

		/// <summary>
		/// The characters that separate the parts of a remote path.
		/// </summary>
		public static readonly char[] ValidPathComponentSeparators = new char[] { '/', '\\' };

		public static readonly char[] DirectorySeparators = ValidPathComponentSeparators;

		/// <summary>
		/// Characters a remote path cannot hold: they would end or break the command line.
		/// </summary>
		public static readonly char[] InvalidPathChars = new char[] { '\0', '\r', '\n' };

		private static bool IsSeparator(char c)
		{
			return c == '/' || c == '\\';
		}

		/// <summary>
		/// Trailing separators are dropped, except from a path that is only a separator.
		/// </summary>
		private static string TrimEnd(string path)
		{
			string trimmed = path.TrimEnd(ValidPathComponentSeparators);
			return (trimmed.Length == 0 && path.Length > 0) ? path.Substring(0, 1) : trimmed;
		}

		public static bool IsPathRooted(string path)
		{
			return !string.IsNullOrEmpty(path) && IsSeparator(path[0]);
		}

		/// <summary>
		/// path2 under path1; a rooted path2 is returned as it is.
		/// </summary>
		public static string Combine(string path1, string path2)
		{
			if (path1 == null)
			{
				throw new ArgumentNullException("path1");
			}
			if (path2 == null)
			{
				throw new ArgumentNullException("path2");
			}
			if (path2.Length == 0)
			{
				return path1;
			}
			if (path1.Length == 0 || IsPathRooted(path2))
			{
				return path2;
			}
			return CombineSeparator(path1, DirectorySeparatorChar) + path2;
		}

		/// <summary>
		/// path with a separator at its end: separator is appended unless path already ends with
		/// one.
		/// </summary>
		public static string CombineSeparator(string path, char separator)
		{
			if (path.Length > 0 && IsSeparator(path[path.Length - 1]))
			{
				return path;
			}
			return path + separator;
		}

		/// <summary>
		/// The parent of a remote path: "/a/b" gives "/a", "/a" gives "/", "a" gives "".
		/// </summary>
		public static string GetRemoteDirectoryName(string path)
		{
			if (path == null)
			{
				return null;
			}
			path = TrimEnd(path);
			int index = path.LastIndexOfAny(ValidPathComponentSeparators);
			if (index < 0)
			{
				return string.Empty;
			}
			return (index == 0) ? path.Substring(0, 1) : path.Substring(0, index);
		}

		/// <summary>
		/// The last name of a remote path: "/a/b/" gives "b", "/" gives "".
		/// </summary>
		public static string GetRemoteFileName(string path)
		{
			if (path == null)
			{
				return null;
			}
			path = TrimEnd(path);
			int index = path.LastIndexOfAny(ValidPathComponentSeparators);
			return (index < 0) ? path : path.Substring(index + 1);
		}

		/// <summary>
		/// Splits a path (remote or local) into its parent and its last name: "/pub/data/" gives
		/// "/pub" and "data", "data" gives "" and "data", "/" gives "/" and "".
		/// </summary>
		public static void SplitPath(string path, out string directoryPath, out string fileName)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			path = TrimEnd(path);
			int index = path.LastIndexOfAny(ValidPathComponentSeparators);
			if (index < 0)
			{
				directoryPath = string.Empty;
				fileName = path;
				return;
			}
			directoryPath = (index == 0) ? path.Substring(0, 1) : path.Substring(0, index);
			if (directoryPath.EndsWith(":", StringComparison.Ordinal))
			{
				// "C:\data": keep the parent "C:\" rooted.
				directoryPath += path[index];
			}
			fileName = path.Substring(index + 1);
		}

		/// <summary>
		/// '/' separated, no empty, "." or ".." parts (".." takes the part before it away), no
		/// trailing separator; a rooted path stays rooted.
		/// </summary>
		public static string NormalizePath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			bool rooted = IsPathRooted(path);
			List<string> parts = new List<string>();
			foreach (string part in path.Split(ValidPathComponentSeparators))
			{
				if (part.Length == 0 || part == ".")
				{
					continue;
				}
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
				{
					parts.RemoveAt(parts.Count - 1);
				}
				else if (part != ".." || !rooted)
				{
					parts.Add(part);
				}
			}
			string result = string.Join("/", parts.ToArray());
			return rooted ? "/" + result : result;
		}

		public static string EncloseWithQuotes(string path)
		{
			return "\"" + path + "\"";
		}

		public static void ValidateRemotePath(string path, string paramName)
		{
			ValidateRemotePathCanBeEmpty(path, paramName);
			if (path.Length == 0)
			{
				throw new ArgumentException("Path cannot be empty.", paramName);
			}
		}

		public static void ValidateRemotePathCanBeEmpty(string path, string paramName)
		{
			if (path == null)
			{
				throw new ArgumentNullException(paramName, "Path cannot be null.");
			}
			if (path.IndexOfAny(InvalidPathChars) >= 0)
			{
				throw new ArgumentException("Illegal characters in path.", paramName);
			}
		}

		public static void ValidateLocalPath(string path, string paramName)
		{
			ValidateLocalPathCanBeEmpty(path, paramName);
			if (path.Length == 0)
			{
				throw new ArgumentException("Path cannot be empty.", paramName);
			}
		}

		internal static void ValidateLocalPathCanBeEmpty(string path, string paramName)
		{
			if (path == null)
			{
				throw new ArgumentNullException(paramName, "Path cannot be null.");
			}
			if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			{
				throw new ArgumentException("Illegal characters in path.", paramName);
			}
		}
	}
}
