/*
 * Runs as a small window that updates an installed program for the edition given on the command
 * line. It first kills the running processes it names, then a worker thread downloads a zip for
 * that edition into the startup folder. The worker sends progress to the form's progress bar
 * through Invoke and checks the saved length against the response length. It then unpacks the
 * archive over the startup folder, deletes the zip, starts whichever of the two executables exists
 * and exits. Any failure shows a message and exits, and closing the window aborts the worker.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;

namespace AutoUpdate
{
    public class AutoUpdate : System.Windows.Forms.Form
    {
        /// <summary>
        /// Worker thread that runs download. StartUpdate sets it and OnClosing aborts it; it stays
        /// null when Load exits early for lack of an edition.
        /// </summary>
        private Thread DownThread = null;

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ProgressBar progressBar2;

        /// <summary>
        /// Edition suffix that builds both the remote and local zip names, so an edition "X" gives
        /// ReleaseX.zip. An empty value makes Load exit without updating.
        /// </summary>
        private string _editiontype = "";
        public AutoUpdate(string[] args)
        {
            InitializeComponent();
            // Only the first argument is used; any others are ignored.
            if(args != null && args.Length > 0)
            {
                _editiontype = args[0];
            }
        }

        private void StartUpdate()
        {
            // The target processes are killed first so that their files in the startup folder are
            // not in use when the archive overwrites them.
            Process[] plist = System.Diagnostics.Process.GetProcesses();
            for(int i = 0;i < plist.Length;i++)
            {
                try
                {
                    if(plist[i].ProcessName == "EmailRobot" || plist[i].ProcessName == "Emaillens")
                    {
                        plist[i].Kill();
                    }
                }catch(InvalidOperationException)
                {
                    // 列出进程后已退出的进程
                }
            }
            DownThread = new Thread(download);
            DownThread.Start();
        }

        // 下载文件
        protected void download()
        {
            try
            {
                //目标文件
                string fileUrl = "http://downloads.example/Update/Release" + _editiontype + ".zip";
                //本地路径
                string fileDir = System.Windows.Forms.Application.StartupPath;
                //本地文件
                string fileSaveLocation = System.Windows.Forms.Application.StartupPath + "\\Release" + _editiontype + ".zip";
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(fileUrl);
                httpRequest.Timeout = 30000000;
                httpRequest.Method = "GET";
                // download runs on the worker thread, so every control change goes through Invoke
                // onto the UI thread. Setting Maximum to 0 marks it as unset for the check after
                // the response arrives.
                this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    this.panel1.Visible = true;
                    this.progressBar2.Maximum = 0;
                    this.progressBar2.Value = 0;
                });
                using(HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                {
                    this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        // Maximum becomes the response length in bytes, so progress is measured
                        // against the whole file.
                        if(this.progressBar2.Maximum == 0)
                            this.progressBar2.Maximum = (int)httpResponse.ContentLength;
                    });
                    byte[] bufferbyte = new byte[10240];
                    try
                    {
                        DeleteFile(fileSaveLocation);
                        using(System.IO.Stream fs = File.Create(fileSaveLocation))
                        {
                            using(System.IO.Stream ns = httpResponse.GetResponseStream())
                            {
                                while(true)
                                {
                                    int downByte = ns.Read(bufferbyte,0,bufferbyte.Length);
                                    if(0 < downByte)
                                    {
                                        fs.Write(bufferbyte,0,downByte);
                                    }
                                    // Each read advances the bar by the buffer size and clamps at
                                    // Maximum. With a length of 25000, two reads give 10240 and
                                    // 20480, and the third would give 30720, so the bar is set to
                                    // 25000.
                                    this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                                    {
                                        if(this.progressBar2.Value +bufferbyte.Length <= this.progressBar2.Maximum)
                                            this.progressBar2.Value += bufferbyte.Length;
                                        else
                                            this.progressBar2.Value = this.progressBar2.Maximum;
                                    });
                                    // The break comes after the progress update, so the final
                                    // zero-byte read also passes through Invoke before the loop
                                    // ends.
                                    if(0 >= downByte)
                                        break;
                                }
                                // A stream that ends before the promised length is reported as an
                                // IOException. The catch below then deletes the partial file.
                                if(fs.Length != httpResponse.ContentLength)
                                    throw new IOException("The download of " + fileUrl + " ended early.");
                                ns.Dispose();
                                ns.Close();
                            }
                            fs.Dispose();
                            fs.Close();
                        }
                    }catch
                    {
                        // 不解压不完整的文件
                        DeleteFile(fileSaveLocation);
                        // The rethrow reaches the outer handler, which shows the failure text with
                        // the exception message and exits.
                        throw;
                    }
                    httpResponse.Close();
                }
                // The archive unpacks straight over the startup folder. If _UnZip returns false,
                // the InvalidDataException below reaches the same failure message as a download
                // error.
                if(fileSaveLocation.ToLower().EndsWith(".zip") && _UnZip(fileSaveLocation,fileDir +@"\"))
                {
                    DeleteFile(fileSaveLocation);
                    if(System.Globalization.CultureInfo.InstalledUICulture.Name == "zh-CN")
                    {
                        System.Windows.Forms.MessageBox.Show("升级完成!");
                    }else
                    {
                        System.Windows.Forms.MessageBox.Show("Update has been completed!");
                    }
                    // The first executable is tried, and the second is started only when the first
                    // file does not exist in the startup folder.
                    string fullName = System.Windows.Forms.Application.StartupPath + "\\EmailRobot.exe";
                    if(File.Exists(fullName))
                    {
                        System.Diagnostics.Process.Start(fullName);
                    }else
                    {
                        fullName = System.Windows.Forms.Application.StartupPath + "\\Emaillens.exe";
                        if(File.Exists(fullName))
                        {
                            System.Diagnostics.Process.Start(fullName);
                        }
                    }
                    // Exit comes after the restart is started, so the updater closes whether or
                    // not either executable was found.
                    System.Windows.Forms.Application.Exit();
                }else
                {
                    throw new InvalidDataException(fileSaveLocation + " could not be unpacked.");
                }
            }catch(ThreadAbortException)
            {
                // 关闭窗体时停止的下载
            }catch(Exception ex)
            {
                System.Windows.Forms.MessageBox.Show((System.Globalization.CultureInfo.InstalledUICulture.Name == "zh-CN" ? "升级失败! " : "Update has failed! ") + ex.Message);
                System.Windows.Forms.Application.Exit();
            }
        }

        private bool _UnZip(string sourceFile,string directoryPath)
        {
            bool flag = true;
            try
            {
                // Entries are read in sequence. Any exception, including the path check below,
                // makes the method return false instead of throwing.
                using(ZipInputStream inStream = new ZipInputStream(File.OpenRead(sourceFile)))
                {
                    ZipEntry entry;
                    while((entry = inStream.GetNextEntry()) != null)
                    {
                        // Directory entries have an empty file name and are skipped; their folders
                        // are created when a file inside them is written.
                        string fileName = Path.GetFileName(entry.Name);
                        if(fileName != String.Empty)
                        {
                            // The first named entry with a compressed size of zero ends the loop
                            // over all remaining entries.
                            if(entry.CompressedSize == 0)
                                break;
                            if(!Directory.Exists(directoryPath))
                            {
                                Directory.CreateDirectory(directoryPath);
                            }

                            fileName = directoryPath + entry.Name.Replace("/",@"\");
                            // The entry's resolved full path must begin with the target folder's
                            // full path. For example, "..\a.dll" resolves above the folder,
                            // throws, and makes _UnZip return false.
                            if(!Path.GetFullPath(fileName).StartsWith(Path.GetFullPath(directoryPath),StringComparison.Ordinal))
                                throw new IOException(entry.Name + " is outside " + directoryPath);
                            // The parent folder is the text before the last backslash, so nested
                            // entries such as "lib/x.dll" get their "lib" folder created first.
                            if(!Directory.Exists(fileName.Substring(0,fileName.LastIndexOf(@"\"))))
                            {
                                Directory.CreateDirectory(fileName.Substring(0,fileName.LastIndexOf(@"\")));
                            }

                            using(FileStream streamWriter = File.Create(directoryPath + entry.Name))
                            {
                                int size = 2048;
                                byte[] data = new byte[2048];
                                while(true)
                                {
                                    size = inStream.Read(data,0,data.Length);
                                    if(size > 0)
                                    {
                                        streamWriter.Write(data,0,size);
                                    }else
                                        break;
                                }
                                streamWriter.Close();
                            }
                        }
                    }
                    inStream.Close();
                }
            }catch(System.Exception)
            {
                flag = false;
            }
            return flag;
        }

        #region 文件删、复制、创建等等操作方法
        /// <summary>
        /// 删除文件
        /// </summary>
        private void DeleteFile(string path)
        {
            if(File.Exists(path))
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(path);
                    // A read-only file would make File.Delete fail, so its attributes are reset to
                    // Normal first. Any other error is swallowed, leaving the file in place.
                    if(fileInfo.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        fileInfo.Attributes = FileAttributes.Normal;
                    File.Delete(path);
                }catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="filrstr">需要创建文件的字符串</param>
        /// <param name="pathName">需要创建的文件全名 绝对路径</param>
        /// <returns></returns>
        private bool createFile(string filrstr,string pathName)
        {
            // The file is deleted before the appending overload runs, so this overload replaces
            // the content rather than adding to it.
            DeleteFile(pathName);
            return createFile(filrstr,pathName,Encoding.Default);
        }

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="filrstr">需要创建文件的字符串</param>
        /// <param name="pathName">需要创建的文件全名 绝对路径</param>
        /// <param name="code">写入编码类型</param>
        /// <returns></returns>
        private bool createFile(string filrstr,string pathName,Encoding code)
        {
            try
            {
                // Create the file. 
                using(StreamWriter fs = new StreamWriter(pathName, true, code))
                {
                    // Add some text to the file.
                    try
                    {
                        fs.Write(filrstr);
                        fs.Close();
                    }catch
                    {
                        fs.Close();
                    }
                }
            }catch(Exception)
            {
            }
            return true;
        }
        #endregion

        private void AutoUpdate_Load(object sender,EventArgs e)
        {
            // Without an edition argument there is no zip name to download, so the window exits
            // before any process is killed.
            if(string.IsNullOrEmpty(_editiontype))
            {
                System.Windows.Forms.MessageBox.Show("Please Updade from the original program!");
                System.Windows.Forms.Application.Exit();
                return;
            }
            StartUpdate();
        }

        // 关闭窗体时停止下载线程
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The check keeps the worker from aborting itself when the close comes from its
                // own thread. Every exception is swallowed, including the one raised when
                // DownThread is null, and base.OnClosing is then skipped.
                if(DownThread != Thread.CurrentThread)
                    DownThread.Abort();
                base.OnClosing(e);
            }catch
            {

            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器 
        /// 修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoUpdate));
            this.panel1 = new System.Windows.Forms.Panel();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.progressBar2);
            this.panel1.Location = new System.Drawing.Point(30, 20);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(491,48);
            this.panel1.TabIndex = 0;
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new System.Drawing.Point(19,12);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(447,23);
            this.progressBar2.TabIndex = 0;
            // 
            // AutoUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F,12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(535,102);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoUpdate";
            this.Text = "Update";
            this.Load += new System.EventHandler(this.AutoUpdate_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
