/*
 * A setup wizard that installs an application from two archives and a script placed next to it. On
 * start-up it extracts "data" under its own folder, reads "install.script.ri" and fills the form,
 * with a splash window on a second thread until loading ends. The install button runs eight stages
 * in a fixed order: program folder, "core" extraction, Start-menu folder, menu links, desktop
 * link, uninstall registry key, script registry values, uninstall script. After each stage
 * succeeds, step is raised, and Rewind reads it to undo what has been done so far. Each stage
 * records what it created as char-29-separated path lists, which Rewind and the uninstall script
 * reuse.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace RobinInstaller
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.FolderBrowserDialog appDirDialog;
		private System.Windows.Forms.FolderBrowserDialog menuDirDialog;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Taken from the first four lines of the setup script and substituted into paths and
		/// values by ApplyMetaWord.
		/// </summary>
		private string				appName, authorName, appExe, appCLSID;
		/// <summary>
		/// regStr holds "hive-tagged key path\name=value" items, sc_menu holds links whose three
		/// fields are separated by char 30, and arpInfo holds ten "name=value" items read by
		/// position.
		/// </summary>
		string[]					regStr, sc_menu, arpInfo;
		int					step;		//  0 - nothing done
						//  1 - appDir created
						//  2 - app unziped
						//  3 - menu dir created
						//  4 - menu shortcuts done
						//  5 - desktop shourtcuts done
						//  6 - registry uninstall done
						//  7 - registry data done
						//  8 - app own uninstall done
		string				appDir;
		/// <summary>
		/// Set when CreateAppDir or CreateMenuDir creates at least one folder, so that Rewind
		/// deletes appDir or menuDir only if this run made it.
		/// </summary>
		bool					flag_dir, flag_menu_dir;
		string				menuDir;
		/// <summary>
		/// Path lists in creation order. A leading '!' marks a folder this run created, which is
		/// deleted with its contents; a leading '?' marks a folder that is removed only if empty.
		/// appRegs holds "HIVE\path" keys created by RegData.
		/// </summary>
		string[]					tempFiles, appSC, appFiles, appRegs;
		/// <summary>
		/// Written by the UI thread and polled by the splash thread, which closes its window once
		/// this becomes true.
		/// </summary>
		bool					startDone;
	
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Must be false before LoadSettings starts the splash thread, or the splash loop would
			// exit at once.
			startDone = false;
			// If loading fails the form closes itself here, and Main then skips running it.
			if (LoadSettings() != 0)
			{
				Close();
				return;
			}
			
			step = 0;
			flag_dir = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.button3 = new System.Windows.Forms.Button();
			this.appDirDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.menuDirDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(464, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Установка программы ";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(216, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "Выберите каталог для установки";
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(8, 72);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(464, 22);
			this.textBox1.TabIndex = 2;
			this.textBox1.Text = "C:\\Program Files\\";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(232, 44);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(152, 24);
			this.button1.TabIndex = 3;
			this.button1.Text = "Обзор...";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(320, 112);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(152, 24);
			this.button2.TabIndex = 6;
			this.button2.Text = "Обзор...";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// textBox2
			// 
			this.textBox2.Location = new System.Drawing.Point(8, 136);
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(464, 22);
			this.textBox2.TabIndex = 5;
			this.textBox2.Text = "Главное меню\\Программы\\";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 112);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(256, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "Выберите каталог меню для установки";
			// 
			// checkBox1
			// 
			this.checkBox1.Location = new System.Drawing.Point(8, 176);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(240, 16);
			this.checkBox1.TabIndex = 7;
			this.checkBox1.Text = "Создать ярлык на Рабочем Столе";
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(152, 216);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(168, 24);
			this.button3.TabIndex = 8;
			this.button3.Text = "Установить";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// appDirDialog
			// 
			this.appDirDialog.SelectedPath = "C:\\Program Files";
			// 
			// menuDirDialog
			// 
			this.menuDirDialog.RootFolder = System.Environment.SpecialFolder.Programs;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.ClientSize = new System.Drawing.Size(480, 266);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Name = "Form1";
			this.Text = "Robin Installer";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Form1	f;
			
			f = new Form1();
			
			// A form closed in its constructor ends up disposed, so a failed load exits without
			// showing the window.
			if (!f.IsDisposed)
				Application.Run(f);
		}

		int	LoadSettings()
		{	System.Threading.Thread	scr;
			// The splash runs on its own thread so it keeps repainting while this thread extracts
			// and parses.
			scr = new System.Threading.Thread(new System.Threading.ThreadStart(this.ShowSplash));
			scr.Start();
		
			System.IO.StreamReader	sr = null;
			ICSharpCode.SharpZipLib.Zip.ZipInputStream	s = null;
			System.IO.FileStream	streamWriter = null;
			try
			{
				// curDir ends in '\', so entry names are appended directly, and CheckEntryPath
				// gets a root that ends with a separator.
				string	tempFilesList = "", curDir = Application.StartupPath + @"\";
				// Both "data" and the script below are opened by relative path, so they resolve
				// against the working directory, while extraction targets StartupPath.
				s = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(System.IO.File.OpenRead("data"));
				ICSharpCode.SharpZipLib.Zip.ZipEntry		theEntry;
				while ((theEntry = s.GetNextEntry()) != null)
				{	CheckEntryPath(curDir, theEntry.Name);
					if (theEntry.Name.IndexOf('\\') != -1)
					{	string	tempDir = curDir + theEntry.Name.Substring(0, theEntry.Name.LastIndexOf('\\'));
						if (!System.IO.Directory.Exists(tempDir))
						{	System.IO.Directory.CreateDirectory(tempDir);
							// Only the innermost folder of the entry is recorded. CreateDirectory
							// also makes missing parents, and they are not listed.
							tempFilesList += "!" + tempDir + (char)29;
						}
					}
					tempFilesList += curDir + theEntry.Name + (char)29;
					streamWriter = System.IO.File.Create(curDir + theEntry.Name);
					int						size;
					byte[]					data = new byte[2048];
					// Copies in 2048-byte blocks until Read returns 0 at the end of the current
					// entry.
					while (true)
					{	size = s.Read(data, 0, data.Length);
						if (size > 0)
							streamWriter.Write(data, 0, size);
						else
							break;
					}
					streamWriter.Close();
				}
				s.Close();
				// Drops the trailing char 29. An archive with no entries leaves the list empty, so
				// Remove throws and the load is reported as failed.
				tempFilesList = tempFilesList.Remove(tempFilesList.Length-1, 1);
				tempFiles = tempFilesList.Split((char)29);
				sr = new System.IO.StreamReader(@"install.script.ri");
				// The script is seven lines: author, name, exe, CLSID, links, registry items,
				// uninstall info. A missing line makes ReadLine return null, so the Split that
				// follows throws and the catch reports a read error.
				authorName = sr.ReadLine();
				appName = sr.ReadLine();
				appExe = sr.ReadLine();
				appCLSID = sr.ReadLine();
				string		tempStr = sr.ReadLine();
				sc_menu = tempStr.Split((char)29);
				tempStr = sr.ReadLine();
				// Lets the script write registry paths with '/' as the separator.
				tempStr = tempStr.Replace('/', '\\');
				regStr = tempStr.Split((char)29);
				tempStr = sr.ReadLine();
				arpInfo = tempStr.Split((char)29);
				sr.Close();
				sr = null;
			}
			catch
			{	if (sr != null)
					sr.Close();
				if (streamWriter != null)
					streamWriter.Close();
				if (s != null)
					s.Close();
				// Set before waiting, so the splash thread can leave its loop. Join(100) with
				// DoEvents keeps this thread pumping messages until it does.
				startDone = true;
				while (!scr.Join(100))
					Application.DoEvents();
				MessageBox.Show(this, "Ошибка чтения параметров установки.", "Ошибка");
				return 1;
			}
			startDone = true;
			while (!scr.Join(100))
				Application.DoEvents();
			
			label1.Text = "Установка программы " + appName;
			// For example, appName "Notes" gives "C:\Program Files\Notes\", whose trailing '\'
			// CreateAppDir relies on.
			textBox1.Text = @"C:\Program Files\" + appName + @"\";
			textBox2.Text = @"Главное меню\Программы\" + appName + @"\";
			return 0;
		}
		
		/// <summary>
		/// Repaints a Form2 every 100 ms until startDone, then closes and disposes it on this same
		/// thread.
		/// </summary>
		void	ShowSplash()
		{	Form2	f = new Form2();
		
			f.Show();
			f.Refresh();
			while (!startDone)
			{	f.Refresh();
				System.Threading.Thread.Sleep(100);
			}
			f.Close();
			f.Dispose();
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			if (appDirDialog.ShowDialog(this) == DialogResult.OK)
				textBox1.Text = appDirDialog.SelectedPath;
		}

		private void button2_Click(object sender, System.EventArgs e)
		{	
			// Mono's dialog throws on a root folder with no path.
			if (Environment.GetFolderPath(menuDirDialog.RootFolder) == "")
				menuDirDialog.RootFolder = Environment.SpecialFolder.LocalApplicationData;
			if (menuDirDialog.ShowDialog(this) == DialogResult.OK)
			{
				// Shows the Programs folder under the same display prefix that CreateMenuDir skips
				// as its first two parts, with '\\' between all parts, as CreateMenuDir splits on it.
				textBox2.Text = menuDirDialog.SelectedPath.Replace(
						GetProgramsFolder(),
						@"Главное меню\Программы").Replace('/', '\\');
				// CreateMenuDir needs the trailing '\' so that its last path part is created.
				if (textBox2.Text[textBox2.Text.Length-1] != '\\')
					textBox2.Text += @"\";
				string namenospace = appName.Replace(" ", "");
				// Appends only when the text does not already end in the space-free name plus '\'.
				// For "...\Программы\MyApp\" with "MyApp", IndexOf must equal Length-6.
				if (textBox2.Text.IndexOf(namenospace) != textBox2.Text.Length-(namenospace.Length+1))
					textBox2.Text += namenospace+@"\";
			}
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			Enabled = false;
			
			// Each stage returns nonzero on failure and shows its own message. step is raised only
			// after a stage succeeds, so Rewind undoes the stages that finished plus the partial
			// one guarded by the flags.
			if (CreateAppDir() != 0)
			{	Rewind();
				return;
			}
			step = 1;
			if (UnzipApp() != 0)
			{	Rewind();
				return;
			}
			step = 2;
			if (CreateMenuDir() != 0)
			{	Rewind();
				return;
			}
			step = 3;
			if (CreateMenuShortCuts() != 0)
			{	Rewind();
				return;
			}
			step = 4;
			if (CreateDesktopShortcut() != 0)
			{	Rewind();
				return;
			}
			step = 5;
			if (RegUninstall() != 0)
			{	Rewind();
				return;
			}
			step = 6;
			if (RegData() != 0)
			{	Rewind();
				return;
			}
			step = 7;
			if (MakeUninstall() != 0)
			{	Rewind();
				return;
			}
			step = 8;
			// Extracted setup files are removed only on success; Rewind leaves them in place.
			DeleteTemp();
			Cursor = Cursors.Arrow;
			Enabled = true;
			MessageBox.Show(this, "Инсталляция завершена успешно.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
			Close();
		}
		
		
		void		DeleteTemp()
		{	try
			{	string	notDeleted = "";
					// Walks backwards, so entries are handled in the reverse of their creation
					// order.
					for (int i = tempFiles.Length-1; i >= 0; i--)
				{	if (tempFiles[i][0] == '!')
					{	tempFiles[i] = tempFiles[i].Remove(0, 1);
						DelDir(tempFiles[i], true);
					}
					else if (tempFiles[i][0] == '?')
					{	tempFiles[i] = tempFiles[i].Remove(0, 1);
						// A '?' folder that is not empty fails to delete here and is listed for
						// the user rather than stopping the loop.
						try	{ System.IO.Directory.Delete(tempFiles[i]); }
						catch	{ notDeleted += tempFiles[i] + (char)29; }
					}
					else	
						System.IO.File.Delete(tempFiles[i]);
				}
				if (notDeleted != "")
				{	notDeleted = notDeleted.Remove(notDeleted.Length-1, 1);
					MessageBox.Show(this, "Следующие каталоги не удалились:\n" + notDeleted.Replace(((char)29).ToString(), "\n"), "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch
			{
			}
		}
		
		int		RegData()
		{	Microsoft.Win32.RegistryKey	reg;
			string			path="", name="", val="";
			byte				regMode;
			string			regBackup = "";
			
			try
			{
				for (int i = 0; i < regStr.Length; i++)
				{	regMode = GetRegNameAndVal(regStr[i], ref path, ref name, ref val);
					switch (regMode)
					{	case 1:
							reg = Microsoft.Win32.Registry.LocalMachine;
							break;
						case 2:
							reg = Microsoft.Win32.Registry.CurrentUser;
							break;
						case 3:
							reg = Microsoft.Win32.Registry.ClassesRoot;
							break;
						default:
							// Items without a hive tag are skipped.
							continue;
					}
					Microsoft.Win32.RegistryKey	KEY = reg.OpenSubKey(path, true);
					// Only keys that did not exist are recorded, as "HIVE\path", so Rewind deletes
					// just those trees.
					if (KEY == null)
					{	switch (regMode)
						{	case 1:
								regBackup += "HKEY_LOCAL_MACHINE";
								break;
							case 2:
								regBackup += "HKEY_CURRENT_USER";
								break;
							case 3:
								regBackup += "HKEY_CLASSES_ROOT";
								break;
						}
						regBackup += @"\" + path + (char)29;
						KEY = reg.CreateSubKey(path);
					}
					
					// A name written as "{default}" becomes "", which sets the key's default
					// value.
					KEY.SetValue(name, val);
					KEY.Close();
					reg.Close();
				}
			}
			catch
			{	MessageBox.Show(this, "Ошибка внесения информации в реестр", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			finally
			{
				// Runs on failure too, so keys created before an error still reach appRegs for
				// Rewind.
				if (regBackup.Length > 0)
				{	regBackup = regBackup.Remove(regBackup.Length-1, 1);
					appRegs = regBackup.Split((char)29);
				}
				else
					appRegs = new string[1];
			}
			return 0;
		}
		
		byte	GetRegNameAndVal(string data, ref string path, ref string name, ref string val)
		{	string[]	tempArr = data.Split('=');
			
			// Only the text between the first and second '=' becomes the value; anything after a
			// second '=' is dropped.
			val = tempArr[1];
			name = tempArr[0];
			byte	regMode = 0;
			if (name.IndexOf("{HKLM}") != -1)
				regMode = 1;//HKLM;
			else if (name.IndexOf("{HKCU}") != -1)
				regMode = 2;//HKCU;
			else if (name.IndexOf("{HKCR}") != -1)
				regMode = 3;//HKCR;
			name = ApplyMetaWord(name);
			val = ApplyMetaWord(val);
			int	index = name.LastIndexOf('\\');
			// The hive is the part before the first '\', and the value name is the part after the
			// last '\'. With only one '\' the length here is -1, Substring throws, and RegData
			// reports an error.
			path = name.Substring(name.IndexOf("\\")+1, index-name.IndexOf("\\")-1);
			name = name.Substring(index);
			name = name.Remove(0, 1);
			return regMode;
		}
		
		int		RegUninstall()
		{	Microsoft.Win32.RegistryKey	reg, KEY;

			try
			{
				reg = Microsoft.Win32.Registry.LocalMachine;
				reg = reg.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
				KEY = reg.CreateSubKey(appCLSID);
				reg.Close();
				// Values are taken by position from arpInfo[0..9], and the text left of '=' is
				// ignored. Fewer than ten items throws an index error.
				KEY.SetValue("Comments", ApplyMetaWord(arpInfo[0].Split('=')[1]));
				KEY.SetValue("Contact", ApplyMetaWord(arpInfo[1].Split('=')[1]));
				KEY.SetValue("DisplayIcon", ApplyMetaWord(arpInfo[2].Split('=')[1]));
				KEY.SetValue("DisplayName", ApplyMetaWord(arpInfo[3].Split('=')[1]));
				KEY.SetValue("DisplayVersion", ApplyMetaWord(arpInfo[4].Split('=')[1]));
				KEY.SetValue("InstallLocation", ApplyMetaWord(arpInfo[5].Split('=')[1]));
				// Stored as an integer, so the script must give a number here or Convert throws.
				KEY.SetValue("NoModify", Convert.ToInt32(ApplyMetaWord(arpInfo[6].Split('=')[1])));
				KEY.SetValue("NoRepair", Convert.ToInt32(ApplyMetaWord(arpInfo[7].Split('=')[1])));
				KEY.SetValue("Publisher", ApplyMetaWord(arpInfo[8].Split('=')[1]));
				KEY.SetValue("UninstallString", ApplyMetaWord(arpInfo[9].Split('=')[1]));
				KEY.Close();
			}
			catch
			{	MessageBox.Show(this, "Ошибка записи информации о программе в реестр.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			return 0;
		}
		
		int		MakeUninstall()
		{	System.IO.StreamWriter	sw = null;
			bool					fileErr = false;
			int					i;
			try
			{
				// The script lists the app name, the extracted files, the script itself, the menu
				// links (menu folder first), the optional desktop link, a "[registry]" marker, the
				// uninstall key and the created keys.
				sw = new System.IO.StreamWriter(appDir + "uninstall.script.ri");
				sw.WriteLine(appName);
				for (i = 0; i < appFiles.Length; i++)
					sw.WriteLine(appFiles[i]);
				sw.WriteLine(appDir + "uninstall.script.ri");
				for (i = 0; i < appSC.Length; i++)
					sw.WriteLine(appSC[i]);
				if (checkBox1.Checked)
					sw.WriteLine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\Запуск " + appName + ".lnk");
				sw.WriteLine("[registry]");
				sw.WriteLine(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appCLSID);
				for (i = 0; i < appRegs.Length; i++)
					sw.WriteLine(appRegs[i]);
				sw.Close();
					sw = null;
				// Deletes any existing uninstaller so Copy does not fail on an existing file.
				if (System.IO.File.Exists(appDir + "uninstall.exe"))
					System.IO.File.Delete(appDir + "uninstall.exe");
				System.IO.File.Copy(Application.StartupPath + @"\uninstall.exe", appDir + "uninstall.exe");
			}
			catch
			{	MessageBox.Show(this, "Ошибка создания скрипта деинсталляции", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				fileErr = true;
				return 1;
			}
			finally
			{	if (sw != null)
				{	sw.Close();
					// sw is non-null only if writing failed before the close, so a partial script
					// is deleted only in that case.
					if (fileErr)
						System.IO.File.Delete(appDir + "uninstall.script.ri");
				}
			}
			return 0;
		}
		
		int		CreateDesktopShortcut()
		{	try
			{	if (checkBox1.Checked)
				{	IWshRuntimeLibrary.WshShell			wsh = new IWshRuntimeLibrary.WshShellClass();
					IWshRuntimeLibrary.IWshShortcut		sc;
					// Rewind and MakeUninstall build the same desktop path, so the three must stay
					// in step.
					sc = wsh.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) +
														@"\Запуск " + appName + ".lnk") as IWshRuntimeLibrary.IWshShortcut;
					sc.TargetPath = appDir + appExe;
						sc.WindowStyle = 1;
						sc.WorkingDirectory = appDir;
					// Icon index 0 of the installed executable.
					sc.IconLocation = appDir + appExe + ", 0";
					sc.Save();
				}
			}
			catch
			{	MessageBox.Show(this, "Ошибка создания ярлыка на Рабочем Столе", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			return 0;
		}
		
		int		CreateMenuShortCuts()
		{	string		shortcutList = "";
			try
			{	if (flag_menu_dir)
					shortcutList = "!" + menuDir + (char)29;
				else
					shortcutList = "?" + menuDir + (char)29;
				IWshRuntimeLibrary.WshShell			wsh = new IWshRuntimeLibrary.WshShellClass();
				IWshRuntimeLibrary.IWshShortcut		sc;
				for (int i = 0; i < sc_menu.Length; i++)
				{	sc_menu[i] = ApplyMetaWord(sc_menu[i]);
					// Fields are link name, target relative to appDir, and arguments. An item with
					// fewer than three fields throws.
					string[]	scData = sc_menu[i].Split((char)30);
					// menuDir ends with a separator, as CreateMenuDir builds it from text ending
					// in '\'.
					sc = wsh.CreateShortcut(menuDir + scData[0] + ".lnk") as IWshRuntimeLibrary.IWshShortcut;
					shortcutList += menuDir + scData[0] + ".lnk" + (char)29;
					sc.TargetPath = appDir + scData[1];
						sc.WindowStyle = 1;
						sc.WorkingDirectory = appDir;
					sc.Arguments = scData[2];
					sc.Save();
				}
			}
			catch (Exception ee)
			{	MessageBox.Show(this, ee.ToString());
				MessageBox.Show(this, "Ошибка создания ярлыков", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			finally
			{	if (shortcutList.Length > 0)
				{	shortcutList = shortcutList.Remove(shortcutList.Length-1, 1);
					appSC = shortcutList.Split((char)29);
				}
			}
			return 0;
		}
		
		int		CreateMenuDir()
		{	string[]	dirEntries;
			string		curDir;
			try
			{	menuDir = textBox2.Text;
				// The first two parts are the display prefix from the text box and are replaced by
				// the real Programs folder.
				dirEntries = menuDir.Split('\\');
				curDir = GetProgramsFolder();
				// Each pass creates the current path, then appends the next part. For "Главное
				// меню\Программы\MyApp\", the parts are [..,..,"MyApp",""]: "Programs\MyApp" is
				// created on the last pass, and menuDir ends as "Programs\MyApp\".
				for (int i = 2; i < dirEntries.Length; i++)
				{	if (!System.IO.Directory.Exists(curDir))
					{	System.IO.Directory.CreateDirectory(curDir);
						flag_menu_dir = true;
					}
					curDir = curDir + @"\" + dirEntries[i];
				}
				menuDir = curDir;
			}
			catch
			{	MessageBox.Show(this, "Ошибка записи меню", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			return 0;
		}
		
		int		UnzipApp()
		{	string		files = "";
			ICSharpCode.SharpZipLib.Zip.ZipInputStream	s = null;
			System.IO.FileStream	streamWriter = null;
			try
			{
				s = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(System.IO.File.OpenRead("core"));
				ICSharpCode.SharpZipLib.Zip.ZipEntry		theEntry;
				string						tempDir = "";
				while ((theEntry = s.GetNextEntry()) != null)
				{	CheckEntryPath(appDir, theEntry.Name);
					if (theEntry.Name.IndexOf('\\') != -1)
					{	tempDir = appDir + theEntry.Name.Substring(0, theEntry.Name.LastIndexOf('\\'));
						if (!System.IO.Directory.Exists(tempDir))
						{	System.IO.Directory.CreateDirectory(tempDir);
							files += "!" + tempDir + (char)29;
						}
					}
					files += appDir + theEntry.Name + (char)29;
					streamWriter = System.IO.File.Create(appDir + theEntry.Name);
					int						size;
					byte[]					data = new byte[2048];
					while (true)
					{	size = s.Read(data, 0, data.Length);
						if (size > 0)
							streamWriter.Write(data, 0, size);
						else
							break;
					}
					streamWriter.Close();
				}
				s.Close();
			}
			catch
			{	MessageBox.Show(this, "Ошибка при извлечении файлов.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			finally
			{	if (streamWriter != null)
					streamWriter.Close();
				if (s != null)
					s.Close();
				// appFiles is set even after a failure, and is empty when nothing was extracted.
				if (files.Length > 0)
				{	files = files.Remove(files.Length-1, 1);
					appFiles = files.Split((char)29);
				}
				else
					appFiles = new string[0];
			}
			return 0;
		}
		
		private static void	CheckEntryPath(string baseDir, string entryName)
		{	string	root = System.IO.Path.GetFullPath(baseDir);
			string	full = System.IO.Path.GetFullPath(baseDir + entryName);
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new System.IO.IOException("Archive entry is outside the target folder: " + entryName);
		}
		
		int		CreateAppDir()
		{	try
			{	appDir = textBox1.Text;
				// The trailing '\' makes the split below end in an empty part, so every real
				// folder in the path gets created.
				if (appDir[appDir.Length-1] != '\\')
					appDir += @"\";
				// An existing folder is reused after a Yes answer, with flag_dir left false, so
				// Rewind never deletes it. A No answer returns 1, and Rewind then only re-enables
				// the form.
				if (System.IO.Directory.Exists(appDir))
				{	if (System.IO.Directory.GetFiles(appDir).Length > 0 || System.IO.Directory.GetDirectories(appDir).Length > 0)
					{	if (MessageBox.Show(this, "Выбранный каталог существует и не пустой. Вы уверены, что хотите инсталлировать программу в него?", "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.No)
							return 0;
						return 1;
					}
					else
					{	if (MessageBox.Show(this, "Выбранный каталог существует. Вы уверены, что хотите инсталлировать программу в него?", "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.No)
							return 0;
						return 1;
					}
				}
				string[]	dirEntries = appDir.Split('\\');
				string		curDir = dirEntries[0];
				// Same lag as CreateMenuDir. For "C:\Program Files\Notes\", "C:\Program
				// Files\Notes" is created on the last pass, and flag_dir is set if any level was
				// created.
				for (int i = 1; i < dirEntries.Length; i++)
				{	if (!System.IO.Directory.Exists(curDir))
					{	System.IO.Directory.CreateDirectory(curDir);
						flag_dir = true;
					}
					curDir = curDir + @"\" + dirEntries[i];
				}
			}
			catch
			{	MessageBox.Show(this, "Ошибка создания каталога", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			return 0;
		}
		
		void		Rewind()
		{	int		index;
			// step 6 or more means RegUninstall succeeded and RegData at least started.
			if (step > 5)
			{	if (appRegs != null && appRegs[0] != null)
				{	byte	regMode = 0;
					string	path = "";
					for (int i = 0; i < appRegs.Length; i++)
					{	regMode = GetRegMode(appRegs[i], ref path);
						Microsoft.Win32.RegistryKey	reg;
						switch (regMode)
						{	case 1:
								reg = Microsoft.Win32.Registry.LocalMachine;
								break;
							case 2:
								reg = Microsoft.Win32.Registry.CurrentUser;
								break;
							case 3:
								reg = Microsoft.Win32.Registry.ClassesRoot;
								break;
							default:
								continue;
						}
						// Removes each key RegData created, with everything under it.
						reg.DeleteSubKeyTree(path);
						reg.Close();
					}
				}
				Microsoft.Win32.RegistryKey	reg2 = Microsoft.Win32.Registry.LocalMachine;
				reg2 = reg2.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
				reg2.DeleteSubKeyTree(appCLSID);
				reg2.Close();
			}
			// File.Delete does nothing for a missing file, so this is harmless when the checkbox
			// was off.
			if (step > 4)
				System.IO.File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\Запуск " + appName + ".lnk");
			// The links that this run saved are removed. appSC[0] is the menu folder, which goes
			// below only when this run created it.
			if (step > 3)
			{	for (index = 1; index < appSC.Length; index++)
					System.IO.File.Delete(appSC[index]);
			}
			if (step > 2 && flag_menu_dir)
				DelDir(menuDir, true);
			// In reverse, so files are deleted before the folders recorded ahead of them.
			if (step > 1)
			{	for (index = appFiles.Length-1; index >= 0; index--)
				{	if (appFiles[index][0] != '!' && appFiles[index][0] != '?')
						System.IO.File.Delete(appFiles[index]);
					else
						if (appFiles[index][0] == '?')
					{	appFiles[index] = appFiles[index].Remove(0, 1);
						System.IO.Directory.Delete(appFiles[index]);
					}
					else
					{	appFiles[index] = appFiles[index].Remove(0, 1);
						DelDir(appFiles[index], true);
					}
				}
			}
			// Deletes the whole program folder only when this run created it.
			if (step > 0 && flag_dir)
				DelDir(appDir, true);
			// Resets the progress state and re-enables the form, so the user can adjust the paths
			// and retry.
			step = 0;
			flag_dir = false;
			flag_menu_dir = false;
			Cursor = Cursors.Arrow;
			Enabled = true;
		}
		
		/// <summary>
		/// Deletes files, then subfolders recursively, then the folder itself when asked.
		/// </summary>
		void		DelDir(string	path, bool delDirItself)
		{	foreach (string file in System.IO.Directory.GetFiles(path))
				System.IO.File.Delete(file);
			foreach (string dir in System.IO.Directory.GetDirectories(path))
				DelDir(dir, true);
			if (delDirItself)
				System.IO.Directory.Delete(path);
		}
		
		/// <summary>
		/// The Start menu's Programs folder, or, where that has no path (Mono outside Windows),
		/// the desktop's applications folder.
		/// </summary>
		private static string	GetProgramsFolder()
		{	string	dir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
			if (dir == "")
				dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
			return dir;
		}
		
		byte		GetRegMode(string s, ref string path)
		{	path = s.Substring(s.IndexOf('\\') + 1);
			if (s.IndexOf("HKEY_LOCAL_MACHINE") != -1)
				return 1; //HKLM;
			if (s.IndexOf("HKEY_CURRENT_USER") != -1)
				return 2; //HKCU;
			if (s.IndexOf("HKEY_CLASSES_ROOT") != -1)
				return 3; //HKCR;
			return 0;
		}
		
		/// <summary>
		/// {AppDir} expands to appDir with its trailing '\', so scripts write "{AppDir}file.exe".
		/// The result is correct only after CreateAppDir has set appDir.
		/// </summary>
		string		ApplyMetaWord(string instr)
		{	instr = instr.Replace("{HKLM}", "HKEY_LOCAL_MACHINE");
			instr = instr.Replace("{HKCU}", "HKEY_CURRENT_USER");
			instr = instr.Replace("{HKCR}", "HKEY_CLASSES_ROOT");
			instr = instr.Replace("{AppDir}", appDir);
			instr = instr.Replace("{AppExe}", appExe);
			instr = instr.Replace("{AppName}", appName);
			instr = instr.Replace("{AuthorName}", authorName);
			instr = instr.Replace("{default}", "");
			return instr;
		}
	}
}
