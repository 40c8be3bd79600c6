/*
 * Watches one file for last-write changes and exposes a flag that reports each change once.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ValraNo
{
	public class TCheckUpdateFile : FileSystemWatcher
	{
		private bool FileHaveBeenChanged = false;
		
		public void SetFileName(String cFileName)
		{
			FileInfo fileInfo = new FileInfo(cFileName);
			// Starts set, so the first HaveBeenChanged call after SetFileName returns true.
			FileHaveBeenChanged = true;
			Path = fileInfo.DirectoryName;
			Filter = fileInfo.Name;
			NotifyFilter = NotifyFilters.LastWrite;
			Changed += new FileSystemEventHandler(OnChanged);
			EnableRaisingEvents = true;
		}
		/// <summary>
		/// Tests and clears the flag under a lock on this instance, the same object the Changed
		/// handler locks.
		/// </summary>
		public bool HaveBeenChanged()
		{
			lock(this)
			{
				if(FileHaveBeenChanged)
				{
					FileHaveBeenChanged = false;
					return true;
				}
				return false;
			}
		}		
		private static void OnChanged( object source, FileSystemEventArgs e )
		{
			lock(source)
			{
				((TCheckUpdateFile)source).FileHaveBeenChanged = true;
			}
		}		
	}
}
