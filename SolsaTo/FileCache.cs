/*
 * Keeps cached files and alert markers in one flat directory under the platform cache folder,
 * reached through the shared Barrel instance. Init must run before any other member, because every
 * path is built from cacheDir. Each Insert or KeepAlertLog call then runs a sweep that deletes
 * files last written more than 7 days ago, at most 20 per call.
 */
using System;
using System.IO;
using Microsoft.Maui.Storage;

namespace SolsaTo
{
    public class FileCache
    {
        static FileCache cache;
        /// <summary>
        /// Created on first access, after which every caller shares this instance and its cacheDir.
        /// </summary>
        public static FileCache Barrel
        {
            get
            {
                if (cache == null)
                    cache = new FileCache();
                return cache;
            }

            private set { cache = value; }
        }

        string cacheDir;

        public void Init()
        {
            this.cacheDir = Path.Combine(FileSystem.Current.CacheDirectory, "SolsaTo");

            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);
        }

        public bool Exists(string key)
        {
            return File.Exists(Path.Combine(cacheDir, key));
        }

        public Stream GetAsStream(string key)
        {
            // Throws if the key is absent, so check Exists first. The caller owns the returned
            // stream and must dispose it.
            return File.OpenRead(Path.Combine(cacheDir, key));
        }

        public void Insert(string key, Stream s)
        {
            // A seekable source is rewound before copying so the whole content is stored, and
            // rewound again afterwards so the caller can reuse it. A non-seekable source is copied
            // from its current position. File.Create overwrites an existing entry.
            using (var fs = File.Create(Path.Combine(cacheDir, key)))
            {
                if (s.CanSeek)
                    s.Seek(0, SeekOrigin.Begin);

                s.CopyTo(fs);
                fs.Close();

                if (s.CanSeek)
                    s.Seek(0, SeekOrigin.Begin);
            }
            
            HouseKeeping(20);
        }

        public bool KnownAlert(string alertId)
        {
            // Alert markers sit beside cached files and are aged out by the same sweep, so an
            // alert is remembered for about 7 days after it is logged.
            var filepath = Path.Combine(cacheDir, "alert_" + alertId);
            return File.Exists(filepath);
        }

        public void KeepAlertLog(string alertId)
        {
            var filepath = Path.Combine(cacheDir, "alert_" + alertId);
            File.WriteAllText(filepath, "pushed");
            HouseKeeping(20);
        }

        /// <summary>
        /// Age is measured by last write time against local now. The limit caps the work per call:
        /// with 30 stale files, a call with 20 deletes 20 and a later call deletes the rest. An
        /// error is tracked and ends the sweep.
        /// </summary>
        void HouseKeeping(int max_del_count = int.MaxValue)
        {
            try
            {
                var files = Directory.GetFiles(cacheDir);
                var current_del_count = 0;
                foreach (var file in files)
                {
                    var info = new FileInfo(file);
                    var current = DateTime.Now;
                    var diff = current - info.LastWriteTime;

                    if (diff.TotalDays > 7)
                    {
                        info.Delete();
                        current_del_count++;
                        if(current_del_count >= max_del_count)
                            return;
                    }
                }
            } 
            catch (Exception ex)
            {
                Helpers.Utils.TrackError(ex);
            }
        }
    }
}
