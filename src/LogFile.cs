/*
 * Appends timestamped lines to a text log file whose name is fixed at construction from the
 * current date, hour and minute. Each WriteToFile call opens the file in Append mode, writes one
 * line and closes it again, so no handle stays open between calls. All exceptions are swallowed,
 * so a logging failure never reaches the caller.
 */
using System;
using System.IO;


namespace BlueADL2
{
	public class LogFile
	{
		private string strPath =@"C:\Program Files\Example Vendor\BRAVIBEX Passive Downloader\Log";
		private string strFilename = "";
		private System.IO.FileStream file;


		public LogFile()
		{
            string strSeparator="_";
            DateTime dtTemp = DateTime.Now;
            // Date and time parts are zero-padded, so each minute has its own name; writes within
            // one minute share a file.
            strFilename = dtTemp.Year.ToString() + dtTemp.Month.ToString ("00") + dtTemp.Day.ToString("00") + strSeparator + dtTemp.Hour.ToString("00") + dtTemp.Minute.ToString("00") + ".txt";           
		}

		public void SetPath(string path)
		{
			// Only writes made after this call go to the new folder; WriteToFile adds "/" itself,
			// so the path needs no trailing separator.
			strPath = path;
		}

		public void OpenFileStream()
		{
			
		}

		public void WriteToFile(string line)
		{
			try
			{
			// FileMode.Append creates the file if it is missing and places every write at its end.
			file = new FileStream(strPath +"/"+ strFilename, System.IO.FileMode.Append,FileAccess.Write);
			
			try
			{
				StreamWriter tw = new StreamWriter(file);
				// Each line is the current time, then " >> ", then the given text.
				tw.WriteLine(System.DateTime.Now.ToString() + " >> " + line );
				tw.Close();
			}
			catch(Exception e) 
			{
			}
			file.Close();
			}
			catch(Exception e)
			{
				
			}
		}




	}
}
