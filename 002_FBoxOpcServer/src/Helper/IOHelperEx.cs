/*
 * Static helpers over System.IO that check for files, create files and folders, read a whole file
 * or its first line, overwrite or append text, and copy, delete or search folder trees
 * recursively. Read and ReadLine return null when Exists rejects the path, so callers must treat
 * null as missing. The tree methods walk DirectoryInfo children and join paths with a backslash.
 * The class has no fields, so calls share no state.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

namespace FBoxOpcServer.Helper
{
	public class IOHelperEx
	{
		/// <summary>
		/// Null, empty or whitespace-only names give false before File.Exists is asked, and a
		/// folder path gives false because File.Exists checks only files.
		/// </summary>
		public static bool Exists(string fileName)
		{
			if (fileName == null)
			{
				return false;
			}
			bool result;
			if (fileName.Trim() == "")
			{
				result = false;
			}
			else if (File.Exists(fileName))
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		public static bool CreateDir(string dirName)
		{
			if (!Directory.Exists(dirName))
			{
				Directory.CreateDirectory(dirName);
			}
			return true;
		}

		/// <summary>
		/// An existing file is left untouched. True is returned whether or not a file was created.
		/// </summary>
		public static bool CreateFile(string fileName)
		{
			if (!File.Exists(fileName))
			{
				FileStream fileStream = File.Create(fileName);
				fileStream.Close();
				fileStream.Dispose();
			}
			return true;
		}

		public static string Read(string fileName)
		{
			FileStream fileStream = null;
			if (!IOHelperEx.Exists(fileName))
			{
				return null;
			}
			// FileShare.ReadWrite lets the file open even while another handle holds it for
			// reading or writing.
			fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			string result;
			try
			{
				result = new StreamReader(fileStream).ReadToEnd();
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
				}
			}
			return result;
		}

		public static string ReadLine(string fileName)
		{
			FileStream fileStream = null;
			if (!IOHelperEx.Exists(fileName))
			{
				return null;
			}
			fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			string result;
			try
			{
				// Only the first line is returned, and an empty file gives null here.
				result = new StreamReader(fileStream).ReadLine();
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
				}
			}
			return result;
		}

		public static bool Write(string fileName, string content)
		{
			// FileMode.Create truncates an existing file, so content replaces what was there
			// rather than extending it.
			FileStream fileStream = new FileStream(fileName, FileMode.Create);
			bool result;
			try
			{
				lock (fileStream)
				{
					if (!fileStream.CanWrite)
					{
						throw new SecurityException("Cannot write file:" + fileName);
					}
					// UTF-8, the encoding Read and ReadLine read with.
					byte[] bytes = Encoding.UTF8.GetBytes(content);
					fileStream.Write(bytes, 0, bytes.Length);
				}
				result = true;
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
				}
			}
			return result;
		}

		public static bool WriteLine(string fileName, string content)
		{
			// FileMode.Append creates a missing file and positions at its end, so each call adds
			// content plus a line break.
			FileStream fileStream = new FileStream(fileName, FileMode.Append);
			bool result;
			try
			{
				lock (fileStream)
				{
					if (!fileStream.CanWrite)
					{
						throw new SecurityException("Cannot write file:" + fileName);
					}
					StreamWriter streamWriter = new StreamWriter(fileStream);
					streamWriter.WriteLine(content);
					streamWriter.Dispose();
					streamWriter.Close();
				}
				result = true;
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Dispose();
				}
			}
			return result;
		}

		public static bool CopyDir(DirectoryInfo fromDir, string toDir)
		{
			return IOHelperEx.CopyDirTree(fromDir, toDir, fromDir.FullName);
		}

		/// <summary>
		/// Null arguments, identical source and target strings, and a missing source all throw
		/// before any copying starts.
		/// </summary>
		public static bool CopyDir(string fromDir, string toDir)
		{
			if (fromDir == null)
			{
				throw new NullReferenceException("源目录不能是null");
			}
			if (toDir == null)
			{
				throw new NullReferenceException("源目录不能是null");
			}
			if (fromDir == toDir)
			{
				throw new Exception("目录不合法:" + fromDir);
			}
			if (!Directory.Exists(fromDir))
			{
				throw new IOException("源目录:" + fromDir + "不存在");
			}
			return IOHelperEx.CopyDir(new DirectoryInfo(fromDir), toDir);
		}

		private static bool CopyDirTree(DirectoryInfo fromDir, string toDir, string rootDir)
		{
			FileInfo[] files = fromDir.GetFiles();
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				// The target keeps the file's path relative to the root. For example, rootDir
				// C:\a, file C:\a\b\c.txt and toDir D:\x give D:\x\b\c.txt, so D:\x\b is created
				// first and an existing file there is overwritten.
				string destFileName = toDir + fileInfo.FullName.Substring(rootDir.Length);
				IOHelperEx.CreateDir(destFileName.Substring(0, destFileName.LastIndexOf("\\")));
				File.Copy(fileInfo.FullName, destFileName, true);
			}
			DirectoryInfo[] directories = fromDir.GetDirectories();
			for (int i = 0; i < directories.Length; i++)
			{
				DirectoryInfo subDir = directories[i];
				// rootDir passes down unchanged, so files in nested folders keep their full
				// relative path.
				IOHelperEx.CopyDirTree(subDir, toDir, rootDir);
			}
			return true;
		}

		/// <summary>
		/// Returns false without deleting when Exists rejects the name.
		/// </summary>
		public static bool DeleteFile(string fileName)
		{
			if (IOHelperEx.Exists(fileName))
			{
				File.Delete(fileName);
				return true;
			}
			return false;
		}

		public static void DeleteDir(DirectoryInfo dir)
		{
			if (dir == null)
			{
				throw new NullReferenceException("删除目录不能是null");
			}
			// Subfolders and files are removed first because DirectoryInfo.Delete() without the
			// recursive flag throws on a non-empty folder.
			DirectoryInfo[] directories = dir.GetDirectories();
			for (int i = 0; i < directories.Length; i++)
			{
				IOHelperEx.DeleteDir(directories[i]);
			}
			FileInfo[] files = dir.GetFiles();
			for (int i = 0; i < files.Length; i++)
			{
				IOHelperEx.DeleteFile(files[i].FullName);
			}
			dir.Delete();
		}

		/// <summary>
		/// A missing folder gives false. An empty folder is deleted whatever onlyDir is. A
		/// non-empty folder is deleted with its contents only when onlyDir is true, otherwise false
		/// is returned.
		/// </summary>
		public static bool DeleteDir(string dir, bool onlyDir)
		{
			if (dir == null || dir.Trim() == "")
			{
				throw new NullReferenceException("删除目录:" + dir + "不存在");
			}
			if (!Directory.Exists(dir))
			{
				return false;
			}
			DirectoryInfo directoryInfo = new DirectoryInfo(dir);
			if (directoryInfo.GetFiles().Length != 0 || directoryInfo.GetDirectories().Length != 0)
			{
				if (onlyDir)
				{
					IOHelperEx.DeleteDir(directoryInfo);
					return true;
				}
				return false;
			}
			Directory.Delete(dir);
			return true;
		}

		public static bool FindFile(string dir, string fileName)
		{
			if (dir == null || dir.Trim() == "")
			{
				return false;
			}
			if (fileName == null || fileName.Trim() == "")
			{
				return false;
			}
			if (!Directory.Exists(dir))
			{
				return false;
			}
			return IOHelperEx.FindFile(new DirectoryInfo(dir), fileName);
		}

		/// <summary>
		/// Depth-first search that stops at the first folder containing the name.
		/// </summary>
		public static bool FindFile(DirectoryInfo dir, string fileName)
		{
			if (File.Exists(dir.FullName + "\\" + fileName))
			{
				return true;
			}
			DirectoryInfo[] directories = dir.GetDirectories();
			for (int i = 0; i < directories.Length; i++)
			{
				DirectoryInfo directoryInfo = directories[i];
				// The starting folder was checked above, each subfolder is checked here.
				if (File.Exists(directoryInfo.FullName + "\\" + fileName))
				{
					return true;
				}
				if (IOHelperEx.FindFile(directoryInfo, fileName))
				{
					return true;
				}
			}
			return false;
		}
	}
}
