/*
 * Sends debug text to System.Diagnostics.Trace, prefixed with the time, the module, the thread and
 * the calling method, which it finds by walking the current stack trace. Each WriteLine-style
 * method takes the first entry of its optional level array, or Normal when none is given, and
 * passes it to PerformWriteLine. PerformWriteLine drops the message if its level is above the
 * shared CurrentLogLevel, or if the caller's module is filtered out by one of the two show flags.
 * Every method except WriteTrace is marked Conditional("DEBUG"), so calls compiled without DEBUG
 * defined are removed entirely. The public static fields act as global settings that any caller
 * can change at run time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

namespace MelbeBex.Common
{
	internal class CSDebug 
	{
        /// <summary>
        /// A message is written only when its level is at or below this value. For example, at
        /// Normal, Low and Normal messages are written, while High and Extreme messages are
        /// dropped.
        /// </summary>
        public static LogLevels CurrentLogLevel = LogLevels.Normal;

        public static Boolean ShowOutputFromDiagnosisDll = true;

        public static Boolean ShowOutputFromMainexe = true;

        /// <summary>
        /// The values are compared numerically in PerformWriteLine, so their declaration order sets
        /// their verbosity order.
        /// </summary>
        public enum LogLevels
        {
            None = 0,
            Low,
            Normal,
            High,
            Extreme
        }
      

        [Conditional("DEBUG")]          
        public static void WriteLine(System.Diagnostics.StackFrame frame, string message, params LogLevels[] loglevels) 
        {
            LogLevels logLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
                logLevel = loglevels[0];

            PerformWriteLine(message, logLevel, frame.GetMethod());
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string message, params LogLevels[] loglevels)
        {
            LogLevels logLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
                logLevel = loglevels[0];

            // frames[0] is this method and frames[1] is its caller. If the caller is named
            // debugMessage it is skipped, and if that was in turn called from ciDebug, both are
            // skipped. For example, X → ciDebug → debugMessage → WriteLine reports X.
            System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace().GetFrames();

            MethodBase mb = frames[1].GetMethod();
            if (mb.Name == "debugMessage")
            {
                if (frames.Length > 2 && frames[2].GetMethod().Name == "ciDebug")
                {
                    mb = frames[3].GetMethod();
                }
                else
                {
                    mb = frames[2].GetMethod();
                }
            }

            PerformWriteLine(message, logLevel, mb);
        }

        [Conditional("DEBUG")]
        public static void WriteLine(params LogLevels[] loglevels)
        {
            LogLevels logLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
                logLevel = loglevels[0];

            // No method is passed here, so PerformWriteLine writes an empty line with no time or
            // caller prefix.
            PerformWriteLine(String.Empty, logLevel);
        }


        [Conditional("DEBUG")]
        public static void WriteCalledByLine(string message, params LogLevels[] loglevels)
        {
            LogLevels logLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
                logLevel = loglevels[0];

            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            // Frame 1 is the direct caller and frame 2 is the caller's caller, which is printed
            // after "called by:".
            PerformWriteLine(message, logLevel, st.GetFrame(1).GetMethod(), st.GetFrame(2).GetMethod());
        }

        [Conditional("DEBUG")]
        public static void WriteCalledByLine(params LogLevels[] loglevels)
        {
            LogLevels logLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
                logLevel = loglevels[0];

            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            PerformWriteLine(String.Empty, logLevel, st.GetFrame(1).GetMethod(), st.GetFrame(2).GetMethod());
        }



		/// <summary>
		/// Write skips both the level check and the module filters, and its prefix has no module
		/// name.
		/// </summary>
		[Conditional("DEBUG")]	
		public static void Write(string message)			
		{
            StackTrace st = new StackTrace();
            StackFrame frame = st.GetFrame(1);
            MethodBase method = frame.GetMethod();		

            message = DateTime.Now.ToLongTimeString() + " [" + ThreadName + "] [" + method.ReflectedType.Name + "." + method.Name + "] " + message;
            Trace.WriteLine(message);
		}
		
				
		[Conditional("DEBUG")]
        public static void WriteLineIf(bool condition, string message, params LogLevels[] loglevels)
		{
            if (condition)
            {
                LogLevels logLevel = LogLevels.Normal;
                if (loglevels.Length > 0)
                    logLevel = loglevels[0];
                
                StackTrace st = new StackTrace();
                MethodBase method = st.GetFrame(1).GetMethod();
                PerformWriteLine(message, logLevel, method);
            }
		}
        

        /// <summary>
        /// Any thread that has no name is reported as MainThread.
        /// </summary>
        private static string ThreadName
        {
            get
            {
                if (Thread.CurrentThread.Name != null)
                    return Thread.CurrentThread.Name;
                else
                    return "MainThread";
            }
        }

        [Conditional("DEBUG")]
        private static void PerformWriteLine(string message, LogLevels loglevel, params MethodBase[] methods)
        {
            if (CurrentLogLevel >= loglevel)
            {
                // The module filters and the prefix are applied only when at least one method is
                // supplied.
                if (methods.Length > 0)
                {
                    string callerModuleName = methods[0].Module.Name;
                    if (callerModuleName.StartsWith("diagnosis", StringComparison.OrdinalIgnoreCase) && !CSDebug.ShowOutputFromDiagnosisDll)
                        return;
                    if (callerModuleName.StartsWith("Main", StringComparison.OrdinalIgnoreCase) && !CSDebug.ShowOutputFromMainexe)
                        return;

                    
                    // A typical result looks like "10:15:02 [Main.exe] [MainThread] [Form1.Load]
                    // ".
                    string start = DateTime.Now.ToLongTimeString() + " [" + callerModuleName + "] [" + ThreadName + "] [" + methods[0].ReflectedType.Name + "." + methods[0].Name + "] ";

                    if (methods.Length > 1)
                        start = start + "called by: [" + methods[1].ReflectedType.Name + "." + methods[1].Name + "] ";

                    message = start + message;
                }
                Trace.WriteLine(message);
            }
        }

		/// <summary>
		/// WriteTrace has no Conditional attribute, so it writes in every build and ignores all
		/// filters.
		/// </summary>
		public static void WriteTrace(string message)
		{
			Trace.WriteLine(message);
		}
	}
}
