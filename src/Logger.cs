/*
 * Formats each message as one text line and, when its level passes a threshold, writes it to the
 * console, a file stream and a DataGridView. Every Log and PerLine overload ends in Log(String,
 * int, String), which builds the line and sends it to each enabled target. The file stream is
 * static, so all Logger instances share one output file until Close clears it. Exceptions are
 * logged at error level as message, source and stack trace, each split into lines.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace Lib
{
    public class Logger
    {
        /// <summary>
        /// Lower numbers are more severe. A message is kept when its level is at or below LogLevel,
        /// so a threshold of DEBG keeps everything.
        /// </summary>
        public const int NONE = 0; // none
        public const int EROR = 1; // eror
        public const int INFO = 2;
        public const int WARN = 3;
        public const int DEBG = 4;

        public static string LogDateFormat = "dd-MMM-yyyy HH:mm";
        /// <summary>
        /// Static, so one stream is shared by every instance, and a constructor or Init on any
        /// Logger changes file output for all of them.
        /// </summary>
        public static FileStream LogStream = null;
        public DataGridView DgvLog = null;
        public int DgvMaxSize;
        public int DgvDeleteSize;

        public int LogLevel = Logger.DEBG;
        public bool LogConsole = true;

        public enum Level
        {
        	None = NONE, Eror = EROR, Info=INFO, Warn=WARN, Debg=DEBG
        };

        public Logger(int aLevel)
        {
            LogLevel = aLevel;
            LogConsole = true;
        }

        public Logger(String aFileName, int aLevel)
        {
            Init(aFileName, aLevel, true, true);
        }

        public Logger(String aFileName, int aLevel, bool aLogConsole)
        {
            Init(aFileName, aLevel, aLogConsole, true);
        }

        public Logger(String aFileName, int aLevel, bool aLogConsole, bool aAppend)
        {
            Init(aFileName, aLevel, aLogConsole, aAppend);
        }

        public void Init(String aFileName, int aLevel, bool aLogConsole, bool aAppend)
        {
            // Only the first file Logger opens a file. While a stream is open, later calls ignore
            // aFileName and aAppend and write into that first file.
            if (LogStream == null)
            {
				if (aAppend)
				{
                    LogStream = new FileStream(aFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				}
				else
				{
                    LogStream = new FileStream(aFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
				}
            }

            LogLevel = aLevel;
            LogConsole = aLogConsole;
        }

        /// <summary>
        /// Replaces the shared stream for every instance without closing a stream already held.
        /// </summary>
        public Logger(FileStream aStream, int aLevel, bool aLogConsole)
        {
            LogStream = aStream;
            LogLevel = aLevel;
            LogConsole = aLogConsole;
        }

        public Logger(DataGridView aDgv, int aLevel, int aMaxSize)
        {
            DgvLog = aDgv;
            LogLevel = aLevel;
            DgvMaxSize = aMaxSize;
            // Convert.ToInt32 rounds to the nearest integer, so a maximum of 100 gives 80 and a
            // maximum of 7 gives 6 (from 5.6).
            DgvDeleteSize = Convert.ToInt32(DgvMaxSize * 0.8);
        }

        public String LevelText(int aLevel)
        {
            // Levels outside the five constants give an empty tag, "()". "None " keeps its
            // trailing space.
            String text = "";

            switch (aLevel)
            {
            	case NONE: 
            		text = "None ";
				break;
            	case EROR:
            		text = "Eror";
				break;
            	case INFO:
            		text = "Info";
				break;
            	case WARN:
            		text = "Warn";
				break;
            	case DEBG:
            		text = "Debg";
				break;
			}
            return text;
        }

        public void Log(int aLevel, String aMsg)
        {
            Log("", aLevel, aMsg);
        }

        public void Log(int aLevel, string aModule, string aMsg)
        {
            String moduleMsg = "(" + aModule + ") " + aMsg; 
            Log("", aLevel, moduleMsg);
        }

        public void Log(String aThread, int aLevel, String aMsg)
        {
            if (aLevel <= LogLevel)
            {
            		// Lines look like "time (Info) [thread] message", and the thread tag is left
            		// out when aThread is empty.
            		String time = DateTime.Now.ToString(LogDateFormat); 
            		String levelText = LevelText(aLevel);
            		String levelTag =  "(" + levelText + ")";
            		String threadTag = "[" + aThread + "]";
            		String line = "";
                if (aThread != "")
                {
                		line = time + " " + levelTag + " " + threadTag + " " + aMsg;
                }
                else
                {
                		line =  time + " "  + levelTag + " " + aMsg;
                }
            		
                if (LogConsole == true)
                {
                		Console.WriteLine(line);
                }
                
                if (LogStream != null)
                {
                		// The byte count is the text length plus one for the newline that
                		// ToByteArray appends. Each write is flushed, so the file is current after
                		// every line.
                		LogStream.Write(ToByteArray(line), 0, line.Length + 1);
                		LogStream.Flush();
                }
                
                if (DgvLog != null)
                {
                    // Any exception raised while updating the grid is caught and discarded, after
                    // console and file output for this line have already happened.
                    try 
                    { 
                   		// With a maximum of 100, the grid trims only once it holds 101 rows,
                   		// dropping to 21. The recursive Info call then adds its own note row, if
                   		// LogLevel allows Info, before this line is added.
                   		if (DgvLog.Rows.Count > DgvMaxSize)
                   		{
                   			for (int i = 0; i < DgvDeleteSize; i++)
                   			{
                   				DgvLog.Rows.RemoveAt(0);
                   			}

                   			Log(Logger.INFO, "Logging record over grow to " + Convert.ToString(DgvMaxSize) 
                   				+ ", trim down to " + Convert.ToString(DgvMaxSize - DgvDeleteSize));                   			
                   		}

                    	DgvLog.Rows.Add(line);
                    	if (DgvLog.Rows.Count >= 2)
                    	{
                        	// Moving the current cell to the newest row scrolls the grid to it.
                        	// This step is skipped while the grid has fewer than two rows.
                        	DgvLog.CurrentCell = DgvLog.Rows[DgvLog.Rows.Count - 1].Cells[0];
                    	}
                    	DgvLog.Refresh();
                    	DgvLog.PerformLayout();
                    	Thread.Sleep(0);
                   }
                   catch (Exception) 
                   {
                   }
                }                
            }
        }

        public byte[] ToByteArray(String aString)
        {
            byte[] bytes = new byte[aString.Length + 1];

            for (int i = 0; i < aString.Length; i++)
            {
                // Each character keeps only its low 8 bits, and a 0x0A newline ends the array.
                bytes[i] = unchecked((byte)aString[i]);
            }

            bytes[aString.Length] = 0x0A;

            return bytes;
        }

        public void Log(Exception aEx)
        {
        	Log("", "", aEx);
        }

        public void Log(String aModule, Exception aEx)
        {
        	Log("", aModule, aEx);
        }

		public void Log(String aThread, String aModule, Exception aEx)
		{
			PerLine(aThread, aModule, aEx.Message);
			PerLine(aThread, aModule, aEx.Source + ", " + aEx.TargetSite);
			// StackTrace is null for an exception that was never thrown.
			PerLine(aThread, aModule, aEx.StackTrace ?? "");
		}

        public void PerLine(String aThread, String aModule, String aMsg)
        {
            // Each piece of a multi-line text becomes its own Error entry, and pieces split from
            // "\r\n" keep the carriage return.
            String[] lines = aMsg.Split('\n');
            foreach (String line in lines)
            {
            	if (aModule.Equals(""))
            	{
                	Log(aThread, Logger.EROR, line);
            	}
            	else
            	{
                	Log(aThread, Logger.EROR, "(" + aModule + ") " + line);
            	}
            }
        }

        public void Close()
        {
            // Closes the shared stream, if one is open, which stops file output for every Logger;
            // a later file Logger then opens its own file.
            if (LogStream != null)
            {
                LogStream.Close();
            }
            LogStream = null;
        }
    }
}
