using System;
using System.IO;


namespace Ixbelio.Utilities
{
    /// <summary>
    /// A class to encapsulation and simplify exception logging. Each instance
    /// of this created this class maintains its own logfile.
    /// </summary>
    public sealed class Logfile : IDisposable
    {
        /// <summary>
        /// The stream writer used to output to the file.
        /// </summary>
        private StreamWriter _writer;


        /// <summary>
        /// Initializes a new instance of the <see cref="Logfile" /> class.
        /// </summary>
        /// <param name="directory">The directory to put the file.</param>
        /// <param name="baseName">The base name to use for the file.</param>
        /// <remarks>
        /// The directory is created if it does not exist. Any failure while creating
        /// the logfile is swallowed and leaves the instance without a file, in which
        /// case all logging calls do nothing.
        /// </remarks>
        public Logfile(string directory, string baseName)
        {
            // Any failure here, including a null or invalid directory, leaves _writer null. Every
            // logging call then returns at once.
            try
            {
                // If the directory does not exist, create it.
                if (!Directory.Exists(directory))
                {
                    // Also creates any missing parent folders.
                    Directory.CreateDirectory(directory);
                }

                // Build the filename by appending a timestamp onto the base name.
                DateTime now = DateTime.Now;
                // The date and time parts are not zero-padded, so names do not sort by time. Two
                // instances with the same base name in the same second get the same path, and
                // StreamWriter overwrites that file.
                string fileName = string.Format("{0} {1}-{2}-{3} {4}-{5}-{6}", baseName,
                    now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                // The timestamp holds no dot, so ".log" is normally appended. A dot in baseName
                // makes the rest of the name the extension, which is then replaced: "a.b" yields
                // "a.log".
                string fileNamePath = Path.ChangeExtension(Path.Combine(directory, fileName), ".log");

                // Create the file and new writer with auto flush enabled.
                _writer = new StreamWriter(fileNamePath);
                // Each write reaches the file at once, so entries survive even if Dispose is never
                // called.
                _writer.AutoFlush = true;

                // Write some leading information about the start of the logfile.
                _writer.WriteLine(string.Format("KMPS Comp - START {0}", DateTime.Now));
                _writer.WriteLine("------------------------------------");
                _writer.Flush();
            }
            catch (Exception)
            {
                // If there is an issue initializing the logfile (an exception),
                // don't barf. Just keep going, the log can be a null instance.
                // A writer already opened is closed first, so the file is not held open.
                try { _writer?.Close(); } catch (Exception) { }
                // Null is the only marker of "no file"; Dispose and both Log methods check it.
                _writer = null;
            }
        }


        /// <summary>
        /// Releases the resources used by this <see cref="Logfile" /> class, closing the file.
        /// </summary>
        public void Dispose()
        {
            // Dispose the stream writer (this also closes the file).
            if (_writer != null)
            {
                // _writer stays set, so a Log call after Dispose hits a closed writer; the catch
                // in that method swallows the exception.
                _writer.Close();
            }
        }


        /// <summary>
        /// Logs the exception and writes it to the logfile.
        /// </summary>
        /// <param name="ex">The exception that was caught.</param>
        /// <param name="isInnerExecption"><c>true</c> if the exception passed in is an inner exception, otherwise <c>false</c>.</param>
        /// <param name="message">A message the client may choose to supply that is specific to the caller and useful only in debugging the exception.</param>
        /// <remarks>Exceptions raised while writing to the logfile are swallowed.</remarks>
        public void LogException(Exception ex, bool isInnerExecption, string message)
        {
            // _writer will be null if we hit an exception while creating the logfile.
            if (_writer == null) return;

            // One try covers the whole inner-exception chain, so a failure partway silently drops
            // the rest of the entry.
            try
            {
                // Write the header and type of exception thrown.
                if (!isInnerExecption)
                {
                    // The timestamp uses the current culture's format.
                    _writer.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString(), message));
                    _writer.WriteLine(string.Format("{0} caught", ex.GetType().ToString()));
                }
                else
                {
                    _writer.WriteLine(string.Format("Inner exception: {0}", ex.GetType().ToString()));
                }

                // Write the exception and where it was caught,
                // as well as the stack trace.
                _writer.WriteLine(ex.Message);
                // TargetSite is null for an exception that was never thrown; it then prints as
                // empty.
                _writer.WriteLine(string.Format("TargetSite: {0}", ex.TargetSite));
                // A null StackTrace writes nothing.
                _writer.Write(ex.StackTrace);

                // If there is an inner exception, call this method recursively
                // to log it until we hit a point where no more inner exceptions are found.
                if (ex.InnerException != null)
                {
                    // Recursion depth equals the length of the inner chain. isInnerExecption true
                    // skips the timestamp and message header.
                    LogException(ex.InnerException, true, null);
                }
                else
                {
                    // If we are done with inner exceptions, write a line break.
                    _writer.WriteLine();
                }

                // Flush the file.
                _writer.Flush();
            }
            catch (Exception)
            {
                // Don't raise new exceptions while logging.
            }
        }


        /// <summary>
        /// Writes the specified message to the logfile.
        /// </summary>
        /// <param name="message">The message to write.</param>
        /// <remarks>Exceptions raised while writing to the logfile are swallowed.</remarks>
        public void LogMessage(string message)
        {
            // See comment on _writer above. 
            if (_writer == null) return;

            try
            {
                // Write the message to the file.
                _writer.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString(), message));
                // A blank line separates entries.
                _writer.WriteLine();

                // Flush the file.
                _writer.Flush();
            }
            catch (Exception)
            {
                // Don't raise new exceptions while logging.
            }
        }
    }
}
