/*
 * Runs a feedback window where the user enters an email, two text answers and up to two images. On
 * submit the inputs are checked on the UI thread. A background task then gathers logs and images
 * in a logFile folder under the directory returned by CommonUrlAction.CompressLog, zips them with
 * SharpZipLib, and sends everything through DllWrapper.FeedBack.FeedBack.SendMail. A
 * FeedBackDialogHelpers dialog shows sending, then success or failure. Picked image paths live in
 * imgNameFileList: AddImg_Click and the two name buttons change it, and RefreshImgName copies it
 * into the labels and the two path fields.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using WinForm = System.Windows.Forms;

using ICSharpCode.SharpZipLib.Zip;

using System.Text.RegularExpressions;

using CommonRegister.Helpers;

namespace CommonRegister.Views
{
    /// <summary>
    /// FeedBackView.xaml 的交互逻辑
    /// </summary>
    public partial class FeedBackView : Window
    {

        /// <summary>
        /// Image paths in the order they were picked, at most two. Index 0 is the oldest and is the
        /// one dropped when a third is added.
        /// </summary>
        private System.Collections.ArrayList imgNameFileList = new System.Collections.ArrayList();

        /// <summary>
        /// Passed as the first argument to SendMail.
        /// </summary>
        public int _pid;
        public System.Globalization.CultureInfo _language;
        /// <summary>
        /// Appended after "/INFO:" in the text that is sent.
        /// </summary>
        public string _info;

        public System.Windows.Controls.ScrollViewer ScrollViewer { get; set; }

        /// <summary>
        /// These mirror list entries 0 and 1, so each name button knows which path it removes.
        /// </summary>
        private string imgNameFilePath1;
        private string imgNameFilePath2;


        public FeedBackView(System.Globalization.CultureInfo culture, int getPid, string info)
        {
            InitializeComponent();
            _pid = getPid;
            _language = culture;
            _info = info;
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TitleBarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the primary mouse button isn't pressed. The catch ignores that,
            // so other clicks on the title bar do nothing.
            try { this.DragMove(); }
            catch { }
        }

        static bool IsEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return false;
            email = email.Trim();
            Regex rg = new Regex(@"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
            return rg.IsMatch(email);
        }


        //发送按钮提交
        private void Btn_Submit_Click(object sender, RoutedEventArgs e)
        {
            // Orange brush used to mark an invalid field's border.
            BrushConverter brushConverter = new BrushConverter();
            Brush brush = (Brush)brushConverter.ConvertFromString("#FF841B");


            //检测验证邮箱格式是否正确
            if (IsEmail(emailTbox.Text) && !string.IsNullOrEmpty(feedBackContentTxt2.Text))
            {
                // Both a valid email and a non-empty second answer are required; the first answer
                // may be empty. The error marks from an earlier failed try are cleared here.
                enterEmailErrorTxt.Visibility = Visibility.Collapsed;
                emailTbox.BorderBrush = Brushes.Transparent;
                feedBackContentTxt2.BorderBrush = Brushes.Transparent;

                //附件logs是否选中
                bool ischeckLog = logsCheckBox.IsChecked.Value;

                //邮箱地址保存
                string emailText = emailTbox.Text.Trim();

                //问题描述内容保存
                string contentext = "Q1:" + feedBackContentTxt1.Text + "/Q2:" + feedBackContentTxt2.Text + "/INFO:" + _info;

                // The values above are read now because the worker task can't touch controls.
                // Disabling the button blocks a second submit until the finally block turns it
                // back on.
                btn_Submit.IsEnabled = false;
                
                // The "sending" dialog is queued on the UI thread at the send task's own priority
                // before that task starts, so it exists before the task's result is shown in it.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() => {FeedBackDialogHelpers.ShowDialogMessageBoxWin(this._language, FeedBackState.IsSending, this);}));
                // Runs off the UI thread, so disk copying, zipping and sending don't freeze the
                // window.
                Task.Factory.StartNew(() =>
                {
                    // Starts false, so any exception below ends in the failure state.
                    bool isSent = false;
                    try
                    {
                        //获取日志目录
                        string initialPath = CommonUrlAction.CompressLog?.Invoke();
                        // If CompressLog is unset or returns null, Path.Combine throws. The catch
                        // then leaves isSent false, and the dialog reports failure.
                        string targetPath = Path.Combine(initialPath, "logFile");
                        //移除之前创建的文件
                        if (Directory.Exists(targetPath))
                             Directory.Delete(targetPath, true);
                        string filePath;

                        // There are three cases. With logs checked, logs and any images are
                        // zipped. Without logs, only images are zipped if there are some.
                        // Otherwise nothing is attached.
                        if (ischeckLog == true)                                 //是否压缩日志文件和图像文件
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(initialPath);
                            // Creates the empty logFile folder that the copies below fill.
                            dirInfo.CreateSubdirectory("logFile");                             //创建与目标文件夹的同级目录
                           
                            FeedBackHelper.CopyFile(initialPath, targetPath, "log");
                            //复制文件
                            if (imgNameFileList.Count != 0)
                            {
                                foreach (string imgFilePath in imgNameFileList)
                                {
                                    // Files are copied by name. An image whose name is already
                                    // taken, by the other image from another folder, gets its list
                                    // index in front, so the zip holds both.
                                    string imgTargetPath = targetPath + "\\" + Path.GetFileName(imgFilePath);
                                    // Example: picking C:\a\x.png and then C:\b\x.png puts x.png
                                    // and 1_x.png into the folder.
                                    System.IO.File.Copy(imgFilePath, File.Exists(imgTargetPath) ? targetPath + "\\" + imgNameFileList.IndexOf(imgFilePath) + "_" + Path.GetFileName(imgFilePath) : imgTargetPath, true);
                                }
                            }

                            // Zips the top-level files of logFile into initialPath.
                            FeedBackCreateZipFile(targetPath, initialPath);             //创建zip压缩文件
                            // This path must match the name FeedBackCreateZipFile writes. If
                            // zipping failed, the exception skips the send and shows it failed.
                            filePath = initialPath + "\\attachement.zip";

                        }
                        else if (imgNameFileList.Count != 0)                 //只压缩图像文件
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(initialPath);
                            dirInfo.CreateSubdirectory("logFile");                             //创建与目标文件夹的同级目录
                            foreach (string imgFilePath in imgNameFileList)
                            {
                                string imgTargetPath = targetPath + "\\" + Path.GetFileName(imgFilePath);
                                // Same naming rule as in the log branch, so two images with the
                                // same file name both survive.
                                System.IO.File.Copy(imgFilePath, File.Exists(imgTargetPath) ? targetPath + "\\" + imgNameFileList.IndexOf(imgFilePath) + "_" + Path.GetFileName(imgFilePath) : imgTargetPath, true);
                            }

                            FeedBackCreateZipFile(targetPath, initialPath);             //创建zip压缩文件
                            // Must match the zip name used by FeedBackCreateZipFile.
                            filePath = initialPath + "\\attachement.zip";
                        }
                        else
                            filePath = null;


                        //移除之前创建的文件
                        if (Directory.Exists(targetPath))
                            Directory.Delete(targetPath, true);
                        // The temporary logFile folder is removed first, but the zip beside it
                        // stays. SendMail gets the pid, the trimmed email, text such as
                        // "Q1:a/Q2:b/INFO:v" for answers a and b and info v, and the zip path or
                        // null.
                        isSent = DllWrapper.FeedBack.FeedBack.SendMail(_pid, emailText, contentext, filePath);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Runs even after an exception, and goes back to the UI thread because it
                        // changes the window and the dialog.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (isSent)
                            {
                                // When the dialog isn't open, a successful send leaves this window
                                // visible, and only the button is re-enabled.
                                if (FeedBackDialogHelpers.dialogMessageBox != null)
                                {
                                    this.Hide();
                                    FeedBackDialogHelpers.ChangeState(FeedBackState.SendSuccess);
                                }
                            }
                            else
                            {
                                // Every failure, including an exception caught above, ends here.
                                FeedBackDialogHelpers.ChangeState(FeedBackState.SendFailed);
                            }
                            btn_Submit.IsEnabled = true;
                        }));
                    }
                });
            }
            else
            {
                // Each field is checked on its own, so only the invalid ones get the orange
                // border.
                if (IsEmail(emailTbox.Text))                                 //邮箱格式验证
                {
                    emailTbox.BorderBrush = Brushes.Transparent;
                    enterEmailErrorTxt.Visibility = Visibility.Collapsed;
                }
                else
                {
                    emailTbox.BorderBrush = brush;
                    // An invalid address is cleared, so the user has to type it again.
                    emailTbox.Text = "";
                    enterEmailErrorTxt.Visibility = Visibility.Visible;
                }

                if (!string.IsNullOrEmpty(feedBackContentTxt2.Text))                //问题内容2验证
                {
                    feedBackContentTxt2.BorderBrush = Brushes.Transparent;
                }
                else
                    feedBackContentTxt2.BorderBrush = brush;
            }
        }


        //压缩信息文件
        private void FeedBackCreateZipFile(string filesPath, string targetPath) //filepath指要压缩的文件夹路径，targetpath指要输出到的目标路径
        {
            // When the folder is missing, no zip is written. The caller still builds the zip path
            // and passes it on.
            if (!Directory.Exists(filesPath))
            {
                LogHelper.WriteLog("FeedBack : Cannot find directory " + filesPath);
                return;
            }

            // The name the send task expects when it builds filePath.
            string zipName = "\\attachement.zip";
            string FileToCreate = targetPath + zipName;

            //先查找对应路径有无同名的文件存在，如果存在则删除该文件
            if (File.Exists(FileToCreate))
            {
                // A zip left from an earlier send is deleted before a new one is made.
                File.Delete(FileToCreate);
            }
            try
            {
                //需要先获取到所要压缩文件夹下的所有文件，遍历添加到ZipOutputStream中
                var filenames = Directory.GetFiles(filesPath);
                // Directory.GetFiles without a search option returns top-level files only, so
                // subfolders are left out.
                using (ZipOutputStream stream = new ZipOutputStream(File.Create(FileToCreate)))
                {
                    //设置压缩级别
                    stream.SetLevel(9);

                    //读取缓冲区
                    byte[] buffer = new byte[51200];
                    //逐个压缩文件
                    foreach (string file in filenames)
                    {
                        // Entries use the bare file name, so the zip has no folders inside.
                        var entry = new ZipEntry(Path.GetFileName(file));
                        entry.DateTime = DateTime.Now;
                        stream.PutNextEntry(entry);
                        //定义文件流
                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            // Example: a 120000-byte file is read as 51200, 51200 and 17600 bytes,
                            // then 0. The final pass writes nothing and ends the loop.
                            do
                            {
                                //读取文件流指定缓存
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                //对读取缓冲流压缩
                                stream.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                    //关闭文件流，释放资源
                    stream.Finish();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during processing {0}", ex);
                LogHelper.WriteExceptionLog("Compress Exception during processing {0}", ex);
                // Rethrown so the send task's catch skips the send and shows failure.
                throw;
            }
        }

        

        private void AddImg_Click(object sender, RoutedEventArgs e)
        {
            WinForm.OpenFileDialog dialog = new WinForm.OpenFileDialog();
            // One image per pick; the list is built up over several picks.
            dialog.Multiselect = false;//该值确定是否可以选择多个文件
            dialog.Filter = "(*.jpg;*.jpeg;*.gif;*.png)|*.jpg;*.jpeg;*.gif;*.png";
            if (dialog.ShowDialog() == WinForm.DialogResult.OK)
            {
                
                string file = dialog.FileName;
                // Picking a path that is already listed changes nothing, but the labels are still
                // refreshed.
                if (!imgNameFileList.Contains(file))
                {
                    // With a full list, the oldest entry is dropped: [a, b] plus c gives [b, c].
                    if(imgNameFileList.Count >= 2)
                    {
                        imgNameFileList.RemoveAt(0);
                    }
                    imgNameFileList.Add(file);
                }
                RefreshImgName();
            }
        }

        /// <summary>
        /// Sets the labels and path fields for a count of 0, 1 or 2. The add button is disabled
        /// only at 2, and the "at most two" hint shows only at 0.
        /// </summary>
        private void RefreshImgName()
        {
            if (imgNameFileList.Count == 0)
            {
                imgName1Txt.Content = null;
                imgName1Txt.ToolTip = null;
                imgName2Txt.Content = null;
                imgName2Txt.ToolTip = null;
                imgNameFilePath1 = null;
                imgNameFilePath2 = null;
                mostTwoImg.Visibility = Visibility.Visible;
            }

            if (imgNameFileList.Count == 1)
            {
                imgName1Txt.Content = Path.GetFileName(imgNameFileList[0].ToString());
                imgName1Txt.ToolTip = Path.GetFileName(imgNameFileList[0].ToString());
                imgName2Txt.Content = null;
                imgName2Txt.ToolTip = null;
                imgNameFilePath1 = imgNameFileList[0].ToString();
                imgNameFilePath2 = null;
                // Turns adding back on after removing one of two images.
                addImg.IsEnabled = true;
                mostTwoImg.Visibility = Visibility.Collapsed;
            }

            if (imgNameFileList.Count == 2)
            {
                imgName1Txt.Content = Path.GetFileName(imgNameFileList[0].ToString());
                imgName1Txt.ToolTip = Path.GetFileName(imgNameFileList[0].ToString());
                imgName2Txt.Content = Path.GetFileName(imgNameFileList[1].ToString());
                imgName2Txt.ToolTip = Path.GetFileName(imgNameFileList[1].ToString());
                imgNameFilePath1 = imgNameFileList[0].ToString();
                imgNameFilePath2 = imgNameFileList[1].ToString();

                addImg.IsEnabled = false;
                mostTwoImg.Visibility = Visibility.Collapsed;
            }
        }

        private void ImgName1Txt_Click(object sender, RoutedEventArgs e)
        {
            // After a removal the list shifts, so the former second image moves to the first
            // label.
            if(imgNameFileList.Contains(imgNameFilePath1))
            {
                imgNameFileList.Remove(imgNameFilePath1);
            }
            RefreshImgName();
        }

        private void ImgName2Txt_Click(object sender, RoutedEventArgs e)
        {
            if (imgNameFileList.Contains(imgNameFilePath2))
            {
                imgNameFileList.Remove(imgNameFilePath2);
            }
            RefreshImgName();
        }
    }
}
