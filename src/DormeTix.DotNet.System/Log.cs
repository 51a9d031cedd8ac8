/*
 * Formats log messages with a time stamp, can append them to daily Debug or Error files, and
 * raises DebugLogRaised or ErrorLogRaised with the same text. Show and Error differ only in file
 * prefix, enabling flag and event; both build their line through JoinMessages and write under
 * LogDirectoryPath, creating the folder on each write. File saving is off until
 * EnableDebugFileSave or EnableErrorFileSave is set.
 */
namespace DormeTix.DotNet.System
{
    using global::System;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Text;

    public static class Log
    {
        public static event Action<string> DebugLogRaised;
        public static event Action<string> ErrorLogRaised;

        /// <summary>
        /// Built lazily as a logs folder next to the entry assembly; when no entry assembly
        /// location is available, it falls back to the relative path logs. Setting null is ignored,
        /// and setting an empty string makes the getter rebuild the default.
        /// </summary>
        public static string LogDirectoryPath 
        { 
            get
            {
                if (string.IsNullOrEmpty(_logDirectoryPath))
                {
                    // 방어 코드
                    string mainDllPath = Assembly.GetEntryAssembly()?.Location;
                    string mainDir = Path.GetDirectoryName(mainDllPath);

                    _logDirectoryPath = Path.Combine(mainDir ?? string.Empty, "logs");
                }
                return _logDirectoryPath;
            } 
            set
            {
                if (Compare.SetObjectNonNull(ref _logDirectoryPath, value))
                {
                }
            }
        }
        private static string _logDirectoryPath;
        public static bool EnableDebugFileSave { get; set; } 
        public static bool EnableErrorFileSave { get; set; } 

        /// <summary>
        /// 시간을 조합한 다중 파라미터를 이벤트로 전달하고 
        /// 지정된 경로에 일별로 파일로 저장합니다.
        /// </summary>
        public static void Show(params object[] messages)
        {
            string logContent = JoinMessages(messages);

            if (string.IsNullOrEmpty(logContent)) return;

            // Directory creation sits outside the try, so its failure reaches the caller and skips
            // the event, while a failed append is silently ignored.
            if (EnableDebugFileSave)
            {
                Directory.CreateDirectory(LogDirectoryPath);

                string fileName = $"Debug_{DateTime.Now:yyyy-MM-dd}.log";
                string fullPath = Path.Combine(LogDirectoryPath, fileName);

                try
                {
                    File.AppendAllText(fullPath, logContent + Environment.NewLine);
                }
                catch (Exception) { }
            }

            DebugLogRaised?.Invoke(logContent);
        }

        /// <summary>
        /// 시간을 조합한 다중 파라미터를 이벤트로 전달하고 
        /// 지정된 경로에 일별로 파일로 저장합니다.
        /// </summary>
        public static void Error(params object[] messages)
        {
            string logContent = JoinMessages(messages);

            if (string.IsNullOrEmpty(logContent)) return;

            if (EnableErrorFileSave)
            {
                Directory.CreateDirectory(LogDirectoryPath);

                string fileName = $"Error_{DateTime.Now:yyyy-MM-dd}.log";
                string fullPath = Path.Combine(LogDirectoryPath, fileName);

                try
                {
                    File.AppendAllText(fullPath, logContent + Environment.NewLine);
                }
                catch (Exception) { }
            }

            ErrorLogRaised?.Invoke(logContent);
        }

        /// <summary>
        /// Returns null for a null or empty array, which makes Show and Error do nothing. Otherwise
        /// it returns a time stamp, four spaces and the messages joined by single spaces, with null
        /// items as empty text, e.g. Show("PortName :", "COM5") gives [HH:mm:ss.fff]    PortName :
        /// COM5.
        /// </summary>
        private static string JoinMessages(params object[] messages)
        {
            if (messages.IsNullOrEmpty()) return null;

            string timeStamp = DateTime.Now.ToString("HH:mm:ss.fff");
            StringBuilder sb = new StringBuilder();

            sb.Append($"[{timeStamp}]    ");

            for (int i = 0; i < messages.Length; i++)
            {
                sb.Append(messages[i]?.ToString());

                if (i < messages.Length - 1)
                    sb.Append(' ');
            }

            return sb.ToString();
        }
    }
}
