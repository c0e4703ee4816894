/*
 * Moves one incoming file through a processing life cycle under a new name made of a GUID plus the
 * original extension. The constructor deletes a sibling .ini file and picks that name. MoveTemp
 * must run before MoveException or MoveComplete, because those two read _FileProcessedFullPath,
 * which only MoveTemp sets. Both end methods move every file sharing the GUID base name and write
 * a details stream beside them as an .xml file.
 */
using System;
using System.IO;
using System.Threading;

namespace BRIRONIX.RFParser.Service
{
    public class FileProcessor
    {
        private string _FileProcessedFullPath;
        private string _FileProcessedName;
        private string _FileToProcessFullPath;

        public string ProcessedFileName
        {
            get { return _FileProcessedName; }
        }

        public FileProcessor(string fileName)
        {
            var _Extension = Path.GetExtension(fileName);

            // Same folder and base name with an .ini extension, so "C:\in\job.txt" gives
            // "C:\in\job.ini".
            var iniFile = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".ini");
            Console.WriteLine("iniFile: {0}", iniFile);
            if (File.Exists(iniFile))
                File.Delete(iniFile);

            // The extension is kept, so "job.txt" becomes "<guid>.txt".
            _FileProcessedName = string.Format("{0}{1}", Guid.NewGuid().ToString(), _Extension);
            _FileToProcessFullPath = fileName;
            
        }

        public string MoveTemp(string tempFolder)
        {
            _FileProcessedFullPath = System.IO.Path.Combine(tempFolder, _FileProcessedName);
            Thread.Sleep(500);
            System.IO.File.Move(_FileToProcessFullPath, _FileProcessedFullPath);

            return _FileProcessedFullPath;
        }

        /// <summary>
        /// Unlike MoveTemp, this keeps the document's own file name and changes no fields.
        /// File.Move throws if the target already exists.
        /// </summary>
        public string MoveAddDoc(string folder, string addDoc)
        {
            var file = Path.GetFileName(addDoc);
            Thread.Sleep(500);
            var temp = folder + Path.DirectorySeparatorChar + file;
            File.Move(addDoc, temp);

            return temp;
        }

        public void MoveException(string exceptionFolder, System.IO.Stream exceptionDetails)
        {
            Thread.Sleep(500);

            // The pattern "<guid>.*" matches the renamed file and any companions with the same
            // base name, so they all move together.
            string[] filesToMove = Directory.GetFiles(Path.GetDirectoryName(_FileProcessedFullPath), Path.GetFileNameWithoutExtension(_FileProcessedName) + ".*");

            foreach (string s in filesToMove)
            {
                System.IO.File.Move(s, System.IO.Path.Combine(exceptionFolder, System.IO.Path.GetFileName(s)));
            }

            // The details file is named from the full processed name, so "<guid>.txt" gets
            // "<guid>.txt.xml".
            using (Stream file = File.OpenWrite(System.IO.Path.Combine(exceptionFolder, _FileProcessedName + ".xml")))
            {
                CopyStream(exceptionDetails, file);
            }
        }

        public string MoveComplete(string completedFolder, System.IO.Stream successDetails)
        {
            // The subfolder name is the four-digit year, two-digit month and two-digit day of
            // local time, joined with no separators.
            DateTime now = DateTime.Now;
            string year = now.ToString("yyyy");
            string month = now.ToString("MM");
            string day = now.ToString("dd");

            String path = Path.Combine(completedFolder, year + month + day);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            Thread.Sleep(500);

            string[] filesToMove = Directory.GetFiles(Path.GetDirectoryName(_FileProcessedFullPath), Path.GetFileNameWithoutExtension(_FileProcessedName) + ".*");

            foreach (string s in filesToMove)
            {
                System.IO.File.Move(s, System.IO.Path.Combine(path, System.IO.Path.GetFileName(s)));
            }

            using (Stream file = File.OpenWrite(System.IO.Path.Combine(path, _FileProcessedName + ".xml")))
            {
                CopyStream(successDetails, file);
            }

            return path;
        }

        /// <summary>
        /// Copies in 8 KB chunks from the input's current position until Read returns 0. It does
        /// not rewind, so the caller must pass a stream positioned at its start.
        /// </summary>
        private void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8 * 1024];

            int len;

            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }
    }
}
