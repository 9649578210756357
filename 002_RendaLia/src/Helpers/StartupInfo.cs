/*
 * Detects an unclean previous shutdown by storing start and stop times in StartupInfo.json under
 * the directory given to the constructor. WriteStarted and WriteStopped stamp local time and
 * rewrite the whole object. CheckIncorrectShutdown must run before WriteStarted, because
 * afterwards the stored start time is the newer one.
 */
using BOSCommon.Helpers.Serialization;
using System;
using System.IO;

namespace RendaLia.Helpers
{
    public class StartupInfo
    {
        public DateTime LastStartTime { get; set; }
        public DateTime LastStopTime { get; set; }

        public StartupInfo()
        {
        }

        public StartupInfo(string appDir)
        {
            mAppDir = appDir;
        }

        private string FilePath => Path.Combine(mAppDir, "StartupInfo.json");

        public bool CheckIncorrectShutdown()
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    StartupInfo? startupInfo = (StartupInfo?)BosSerializer.Deserialize(File.ReadAllText(FilePath),
                        typeof(StartupInfo), BOSSerializerContextEnum.None);
                    // Example: a start of 10:00 and a stop of 09:00 means the last run never
                    // recorded its stop, so this returns true. A missing, unreadable or malformed
                    // file counts as a clean shutdown.
                    if (startupInfo != null && startupInfo.LastStopTime < startupInfo.LastStartTime)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        public void WriteStarted()
        {
            LastStartTime = DateTime.Now;
            BosSerializer.WriteFile(FilePath, this, BOSSerializerContextEnum.None);
        }

        public void WriteStopped()
        {
            LastStopTime = DateTime.Now;
            BosSerializer.WriteFile(FilePath, this, BOSSerializerContextEnum.None);
        }

        private string mAppDir;
    }
}
