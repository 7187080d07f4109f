/*
 * Appends timestamped lines to one log file in a folder, by default "Logs" next to the assembly,
 * echoing to the console if asked. Messages below a level shared by all instances are dropped.
 * When the file grows past MaxLogFileSize bytes, or its creation time is older than
 * DaysToKeepLogsUncompressed days, it is renamed with a timestamp and a fresh file is begun. This
 * check runs at construction and then on every 101st eligible Log call. CompressOlderLogs gzips
 * files named like the renamed ones once their last write is older than that age. A static lock
 * serializes writing, rotation and reading within the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

public class BasicLogger {
    public static LogLevels DefaultLogLevel = LogLevels.Info;
    public static int DaysToKeepLogsUncompressed = 7;
    public static int MaxLogFileSize = 100000000;
    static int RotationCheckMax = 100;
    /// <summary>
    /// Starting at the maximum makes the first Log call run the rotation check.
    /// </summary>
    static int RotationCheckCount = RotationCheckMax;

    public static readonly string ProgramRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    public static string LogRootDefault = Path.Combine(ProgramRoot, "Logs");

    /// <summary>
    /// Log compares levels by this order, so Trace &lt; Debug &lt; Info and so on.
    /// </summary>
    public enum LogLevels { Unspecified, Trace, Debug, Info, Warning, Error, Fatal }
    /// <summary>
    /// Matching is exact and case-sensitive. "info", null or any other value gives Unspecified,
    /// which Log treats as Info.
    /// </summary>
    public static LogLevels LogLevelFromString(string value) {
        switch(value) {
            case "Trace": return LogLevels.Trace;
            case "Debug": return LogLevels.Debug;
            case "Info": return LogLevels.Info;
            case "Warning": return LogLevels.Warning;
            case "Error": return LogLevels.Error;
            case "Fatal": return LogLevels.Fatal;
            default: return LogLevels.Unspecified;
        }
    }

    /// <summary>
    /// This field is static, so each new BasicLogger replaces the level used by every instance.
    /// </summary>
    public static LogLevels CurrentLogLevel = LogLevels.Info;

    static object log_lock = new object();
    string LogRoot;
    bool LogToConsole = true;
    readonly string LogFilePrefix;
    readonly string LogFilePathPrefix;
    readonly string LogFilePath ;


    public BasicLogger(string logName = "TelreriaApplication", LogLevels logLevel = LogLevels.Info, string logRoot = "", bool logToConsole = true) {
        CurrentLogLevel = logLevel;
        LogFilePrefix = logName;
        LogToConsole = logToConsole;
        LogRoot = String.IsNullOrWhiteSpace(logRoot) ? LogRootDefault : logRoot;
        LogFilePathPrefix = Path.Combine(LogRoot, LogFilePrefix);
        LogFilePath = LogFilePathPrefix + ".log";
        RotateLogs();
    }

    public void DeleteLogFile() {
        if(File.Exists(LogFilePath)) {File.Delete(LogFilePath);}
    }
    void CheckCreateLoggingDirectory() {
        if(!Directory.Exists(LogRoot)) {Directory.CreateDirectory(LogRoot);}
    }

    /// <summary>
    /// Writes to newPath plus ".gz", so "a.log" becomes "a.log.gz", and deletes the source unless
    /// deleteOriginal is false.
    /// </summary>
    void GZipFile(string path, string newPath = null, bool deleteOriginal = true) {
        if(String.IsNullOrWhiteSpace(newPath)) {newPath = path;}
        using var originalLog = File.OpenRead(path);
        using var writeStream = File.OpenWrite(newPath + ".gz");
        using var outStream = new System.IO.Compression.GZipStream(writeStream, System.IO.Compression.CompressionMode.Compress);
        originalLog.CopyTo(outStream);
        outStream.Close();
        writeStream.Close();
        originalLog.Close();
        if(deleteOriginal) {File.Delete(path);}
    }

    DateTime GetFileCreation(string path) {
        return File.GetCreationTime(path);
    }

    string GetDateMark() { return DateTime.Now.ToString("yyyyMMdd-HHmmss"); }

    bool IsLogTooBig() {
        return new System.IO.FileInfo(LogFilePath).Length > MaxLogFileSize;
    }

    bool IsLogOld() {return this.GetFileCreation(LogFilePath) < DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);}

    /// <summary>
    /// After the reset, the next 100 calls return false and the 101st returns true.
    /// </summary>
    bool IsLogCheckDue() {
        //check on first call and at counter
        if(++RotationCheckCount > RotationCheckMax) {
            RotationCheckCount = 0;
            return true;
        }

        return false;
    }

    void MarkNewLog() {File.WriteAllText(LogFilePath, "new log file started " + GetDateMark() + Environment.NewLine);}


    /// <summary>
    /// A folder with no files at all gets a new log with a start marker. If other files exist but
    /// this log does not, nothing is written here, and the first Log call creates the file without
    /// a marker.
    /// </summary>
    void RotateLogs() {
        CheckCreateLoggingDirectory();
        if(Directory.EnumerateFiles(LogRoot).Count() == 0) {
            MarkNewLog();
            return;
        }

        if(!File.Exists(LogFilePath)) {return;}

        if(IsLogTooBig() || IsLogOld()) {
            var gzPath = LogFilePathPrefix + "." + GetDateMark() + ".log";
            File.Move(LogFilePath, gzPath);
            File.Delete(LogFilePath);
            MarkNewLog();
            // IsLogOld uses the creation time, so setting it to now makes the age count from this
            // restart.
            File.SetCreationTime(LogFilePath, DateTime.Now);
        }
    }

    public void CompressOlderLogs() {
        var possibleOldLogs = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log");
        DateTime compressOlder = DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
        foreach(var fileToCompress in possibleOldLogs) {
            if(File.GetLastWriteTime(fileToCompress) < compressOlder) {
                Log("Compressing " + fileToCompress);
                GZipFile(fileToCompress);
                Log("Compressed " + fileToCompress);
            }
        }
    }

    public string GetLogContents() {
        lock (log_lock) {
            try {
                return File.ReadAllText(LogFilePath);
            } catch (FileNotFoundException) {
                return "Log file is empty.";
            }
        }
    }

    /// <summary>
    /// When tryRotate is false, the check counter does not advance either. Any exception inside is
    /// swallowed, and the message is lost.
    /// </summary>
    public void Log(string message, LogLevels logLevel = LogLevels.Unspecified, bool tryRotate = true) {
        if(CurrentLogLevel == LogLevels.Unspecified) {CurrentLogLevel = LogLevels.Info;}
        if(logLevel == LogLevels.Unspecified) {logLevel = LogLevels.Info;}
        if(logLevel < CurrentLogLevel) {return;}
        try {
            lock (log_lock) {
                if(tryRotate && IsLogCheckDue()) {
                    if(File.Exists(LogFilePath) && (IsLogTooBig() || IsLogOld())) {RotateLogs();}
                }

                CheckCreateLoggingDirectory();

                if(LogToConsole) { Console.WriteLine(string.Format("{0} : {1}", logLevel, message)); }
                // The file line holds the time and the message but not the level, which only the
                // console line shows.
                File.AppendAllText(LogFilePath, string.Format("{0} - {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        } catch (Exception) {
        }
    }
}
