/*
 * Opens the feedback window and packs a folder's files into a zip archive. ShowFeedBackWin loads
 * the language resources and shows a modal FeedBackView, bound to the shared MainViewModel, on the
 * UI thread. CreateZipFile works out the archive path and deletes any older archive at that path.
 * It can first copy the matching files into a "logFile" subfolder through CopyFile. It then writes
 * each matching file through FileZipEntry into one ZipOutputStream and removes the copy folder
 * afterwards. Files are matched on their extension; "*" takes every file.
 */
using CommonRegister.Helpers;
using CommonRegister.ViewModels;
using CommonRegister.Views;
using System.Windows;
using System;
using System.Globalization;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace CommonRegister
{
    public class FeedBackHelper
    {
        private static FeedBackHelper _instance;

        /// <summary>
        /// Shared by every thread that reads Instance, so at most one FeedBackHelper is created.
        /// </summary>
        private static object _lockObj = new object();

        static FeedBackHelper()
        {
            ResourceDictionaryHelper.Init();
        }

        /// <summary>
        /// 创建帮助类的单一实例
        /// </summary>
        public static FeedBackHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new FeedBackHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        internal static void WriteLog(string log)
        {
            LogHelper.WriteLog("FeedBackHelper Log:" + log);
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher and blocks until the feedback window
        /// closes; any exception while building or showing it is logged.
        /// </summary>
        public void ShowFeedBackWin(CultureInfo culture,int pid, string info = "", Window owner = null)
        {
            // Loaded on the calling thread before the dispatcher call, so the view is created
            // after the resources for culture are in place.
            ResourceDictionaryHelper.InitLanguageResource(culture);
            Application.Current.Dispatcher.Invoke(
                new Action(
                    delegate
                    {
                        try
                        {
                            // pid and info go straight to the view; this method does not read
                            // them.
                            FeedBackView feedBackView = new FeedBackView(culture,pid,info);
                            feedBackView.DataContext = MainViewModel.Instance;
                            MainViewModel.Instance.CurrentLanguage = culture;
                            MainViewModel.Instance.InitImages();
                            // Only Arabic ("ar") gets right-to-left layout.
                            if (culture.TwoLetterISOLanguageName == "ar")
                            {
                                feedBackView.FlowDirection = FlowDirection.RightToLeft;
                            }
                            if (owner != null)
                            {
                                feedBackView.Owner = owner;
                            }
                            // ShowDialog inside a synchronous Invoke makes the caller wait until
                            // the feedback window closes.
                            feedBackView.ShowDialog();
                        }
                        catch (Exception ex)
                        {
                            WriteLog("ShowFeedBackWin exception:" + ex.Message);
                        }
                    }));
        }


        /// <summary>
        /// 创建压缩包
        /// </summary>
        /// <param name="filesPath">源文件目录</param>
        /// <param name="copy">是否复制 复制到下一级文件夹后再压缩</param>
        /// <param name="targetPath">压缩包目标目录</param>
        /// <param name="fileZipName">压缩包名字</param>
        public void CreateZipFile(string filesPath,bool copy, string targetPath = "", string fileZipName = "", string fileType = "*")
        {
            // A missing source folder only writes to the console and returns, so no archive is
            // created and the caller gets no error.
            if (!Directory.Exists(filesPath))
            {
                Console.WriteLine("Cannot find directory '{0}'", filesPath);
                return;
            }
            // An empty targetPath puts the archive inside the source folder. For example,
            // filesPath "C:\logs" with no name gives "C:\logs\fileZip.zip".
            if (string.IsNullOrEmpty(targetPath))
            {
                targetPath = filesPath;
            }
            if (string.IsNullOrEmpty(fileZipName))
            {
                // The name gets a leading backslash and is joined by plain concatenation, so
                // targetPath should not end with a separator. For example, "C:\out" and "log.zip"
                // give "C:\out\log.zip".
                fileZipName = "\\fileZip.zip";
            }
            else
            {
                fileZipName = "\\" + fileZipName;
            }
            string zipFileName = targetPath + fileZipName;
            // The old archive is deleted before GetFiles reads the folder, and the new one is
            // created after that read. So an archive that sits in the source folder is never
            // packed into itself.
            if (File.Exists(zipFileName))
            {
                File.Delete(zipFileName);
            }
            if (copy)
            {
                DirectoryInfo directory = new DirectoryInfo(filesPath);
                // CreateSubdirectory does not fail when "logFile" already exists, and CopyFile
                // overwrites files with the same name in it.
                directory.CreateSubdirectory("logFile");
                string path = System.IO.Path.Combine(filesPath, "logFile");
                // CopyFile applies the same extension filter, so the copy folder holds only
                // matching files. The loop below filters them again.
                CopyFile(filesPath,path,fileType);
                filesPath = path;
            }
            try
            {
                // Lists only the top-level files. Subfolders and their contents, including
                // "logFile" when copy is false, are not packed.
                string[] filenames = Directory.GetFiles(filesPath);
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFileName)))
                {

                    // Level 9 is the strongest compression SharpZipLib offers: smaller archives at
                    // the cost of more CPU time.
                    s.SetLevel(9);

                    // One 50 KB buffer is reused for every entry, so no buffer is allocated per
                    // file.
                    byte[] buffer = new byte[1024 * 50];

                    foreach (string file in filenames)
                    {
                        // Uses a substring match on the lower-cased extension, so fileType must be
                        // lower case. For example, fileType "log" matches both "a.log" (".log")
                        // and "b.blog" (".blog").
                        if (fileType != "*")
                        {
                            //这里取出后缀判断文件类型
                            if (Path.GetExtension(file).ToLower().Contains(fileType))
                            {
                                FileZipEntry(file, s, buffer);
                            }
                        }
                        else
                        {
                            FileZipEntry(file, s, buffer);
                        }
                    }
                    // Finish writes the zip central directory. Without it the archive would not be
                    // readable.
                    s.Finish();
                    s.Close();
                }
                // The temporary copy folder is removed only after the archive is closed, and only
                // on success; an exception leaves it on disk and reaches the caller.
                if (copy)
                {
                    // The copy folder is deleted only after the archive is closed, and only on
                    // success. An exception leaves the folder on disk and passes to the caller.
                    Directory.Delete(filesPath,true);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during processing {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="s"></param>
        /// <param name="buffer"></param>
        private void FileZipEntry(string file,ZipOutputStream s,byte[] buffer)
        {
            // The entry name is the bare file name with no folder part, so the archive is flat.
            // The entry time is the time of packing, not the file's own modified time.
            ZipEntry entry = new ZipEntry(Path.GetFileName(file));
            entry.DateTime = DateTime.Now;

            s.PutNextEntry(entry);

            using (FileStream fs = File.OpenRead(file))
            {
                int sourceBytes;
                // The last Read returns 0, and a zero-length Write runs before the loop ends. An
                // empty file produces an entry with no data.
                do
                {
                    sourceBytes = fs.Read(buffer, 0, buffer.Length);
                    s.Write(buffer, 0, sourceBytes);
                } while (sourceBytes > 0);
            }

        }

        /// <summary>
        /// 复制文件到新目录
        /// </summary>
        /// <param name="src"></param>
        /// <param name="saveFilePath"></param>
        /// <param name="fileType">文件类型</param>
        public static void CopyFile(string src, string saveFilePath, string fileType = "*")
        {
            // Copies only top-level files. saveFilePath must already exist, because File.Copy does
            // not create folders.
            string[] files = Directory.GetFiles(src);
            foreach (string file in files)
            {
                // Same filter as CreateZipFile: "*" copies every file; anything else is a
                // substring match on the lower-cased extension.
                if (fileType != "*")
                {
                    //这里取出后缀判断文件类型
                    if (Path.GetExtension(file).ToLower().Contains(fileType))
                    {
                        string saveFile = saveFilePath + "\\" + Path.GetFileName(file);
                        // A leftover copy from an earlier run is overwritten, so the current file
                        // is packed.
                        File.Copy(file, saveFile,true);
                    }
                }
                else
                {
                    string saveFile = saveFilePath + "\\" + Path.GetFileName(file);
                    File.Copy(file, saveFile, true);
                }
            }
        }   
    }
}
