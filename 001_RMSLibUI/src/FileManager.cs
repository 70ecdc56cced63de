using GenLib.Camera;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RMSLib
{
    /// <summary>
    /// Keeps the photos of each job as image files in a folder named after the job number, under
    /// one root folder.
    /// </summary>
    public class FileManager
    {
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };

        public FileManager(string rootFolder)
        {
            RootFolder = rootFolder;
        }

        public string RootFolder { get; private set; }

        /// <summary>
        /// The job's photos in file name order, each loaded lazily from its file.
        /// </summary>
        public List<Photo> GetPhotoByJobNum(string jobNum)
        {
            var folder = Path.Combine(RootFolder, jobNum);
            if (!Directory.Exists(folder))
            {
                return new List<Photo>();
            }
            return Directory.GetFiles(folder)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new Photo(File.GetLastWriteTime(f), null) { Filename = f })
                .ToList();
        }
    }
}
