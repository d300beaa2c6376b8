/*
 * Records a trial start time in a small file that holds the Unix time in milliseconds at which it
 * was written. The file is accepted only when that value lies within 100 ms of the file's creation
 * time and is earlier than now. Callers run CreateIfInvalid, then GetValidDateTime, which returns
 * DateTime.MinValue whenever the check fails.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PDF2WordUI
{
    public class ControlFile
    {
        protected string basePath;
        protected string file_name = "control.dat";

        public ControlFile(string basePath)
        {
            this.basePath = basePath;
        }

        public void CreateIfInvalid()
        {
            if (Valid()) return;
            // A file that fails Valid is deleted before the new one is written.
            if (Exists()) File.Delete(fullPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        }

        public bool Exists()
        {
            return File.Exists(fullPath);
        }

        public bool Valid()
        {
            if (Exists())
            {
                DateTimeOffset content = ParseContent();
                DateTime create = File.GetCreationTime(fullPath);
                if (content > DateTimeOffset.MinValue)
                {
                    // GetCreationTime is local and the cast adds the local offset, so both sides
                    // are compared as instants. Example: content 50 ms after creation passes,
                    // while 150 ms does not.
                    if (Math.Abs((content - (DateTimeOffset)create).TotalMilliseconds) < 100)
                    {
                        return content < DateTime.Now;
                    }
                }
            }
            return false;
        }

        public DateTime GetValidDateTime()
        {
            if (Valid())
            {
                return File.GetCreationTime(fullPath);
            }
            return DateTime.MinValue;
        }

        protected DateTimeOffset ParseContent()
        {
            if (Exists())
            {
                string content = File.ReadAllText(fullPath);
                long ticks;
                if (long.TryParse(content, out ticks))
                {
                    // Text that is not a whole number falls through to MinValue, which Valid
                    // rejects.
                    return DateTimeOffset.FromUnixTimeMilliseconds(ticks);
                }
            }
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Recomputed on each use from basePath and file_name.
        /// </summary>
        protected string fullPath => Path.GetFullPath(Path.Combine(basePath, file_name));
    }
}
