/*
 * A Windows Forms uninstaller that reads a script from its own startup folder and, on request,
 * deletes the files, directories and registry keys the script lists, then reports what is left.
 * The constructor loads the script into two string arrays. The uninstall button runs file
 * deletion, registry deletion, a check of the startup folder for leftovers and a final message, in
 * that order. Each step appends its failures to one shared error string, tagged with control
 * characters that the final message turns into headings and line breaks.
 */
using System;
using System.IO;
using System.Drawing;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Permissions;

namespace RobinUninstall
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// errStr stays empty on full success; otherwise it holds sections, each a marker character
		/// followed by items that each end in fileWordsSeparator.
		/// </summary>
		private string appName,
			errStr = "";
		private string[] filesToDel,
			regToDel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;

		/// <summary>
		/// Set by FinalCheck when the startup folder still holds anything besides uninstall.exe.
		/// </summary>
		private bool noFullDel;

		// File word separator:
		const char fileWordsSeparator = (char)29;
		// Err message words separator:
		const char errDelKeys	= (char)30,
			errDelFiles	= (char)31;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		
		public Form1()
		{
			InitializeComponent();
			// LoadScript returns nonzero on any exception, and closing here lets the IsDisposed
			// check in Main skip Application.Run.
			if( this.LoadScript() != 0 )
			{
				MessageBox.Show(this, "Ошибка чтение параметров деинсталляции.");
				this.Close();
				return;
			}
			
			this.label1.Text = "Деинсталляция программы " + appName;
			noFullDel = false;
		}
		/* Load deinstall script */
		private int LoadScript()
		{
			StreamReader f = null;
			try
			{
				f = new StreamReader( Application.StartupPath + @"\uninstall.script.ri" );
				// The first line is the program name; later lines up to "[registry]" are file
				// entries, and lines after it are registry keys. For example, "a", "b",
				// "[registry]", "HKEY_CURRENT_USER\X" give filesToDel {"a","b"} and regToDel
				// {"HKEY_CURRENT_USER\X"}.
				appName = f.ReadLine();

				string line;
				string lines = "";

				while( (line = f.ReadLine()) != null )
				{
					if( line == "[registry]" )
					{
						if( lines.Length > 0 )
						{
							// Drops the trailing separator so Split yields no empty last element.
							lines = lines.Remove(lines.Length-1, 1 );
							filesToDel = lines.Split(fileWordsSeparator);
						} else {
							filesToDel = new string[0];
						}
						lines = "";
					} else {
						lines = lines + line + fileWordsSeparator;
					}
				}

				// With no lines after the marker, regToDel stays null, which DeleteRegistry treats
				// as nothing to delete.
				if( lines.Length > 0 )
				{
					lines = lines.Remove(lines.Length-1, 1 );
					regToDel = lines.Split(fileWordsSeparator);
				}
				f.Close();
				f = null;
			}
			catch
			{
				// A missing or unreadable script lands here; finally still closes the reader.
				return 1;
			}
			finally
			{
				if( f !=null )
				{
					f.Close();
					f = null;
				}
			}
			return 0;
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(392, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Деинсталляция программы ";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(120, 48);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(200, 24);
			this.button1.TabIndex = 1;
			this.button1.Text = "Деинсталлировать";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(120, 88);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(200, 32);
			this.button2.TabIndex = 2;
			this.button2.Text = "Выход";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.ClientSize = new System.Drawing.Size(424, 134);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label1);
			this.Name = "Form1";
			this.Text = "Robin uninstaller";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Form1 form = new Form1();
			if( !form.IsDisposed )
				Application.Run(form);
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			// FinalCheck must run after both deletions so it sees only what remained.
			DeleteFiles();
			DeleteRegistry();
			FinalCheck();
			Finish();
		}

		private void Finish()
		{
			// Finish message:
			if( errStr == "" )
			{
				MessageBox.Show(this, "Программа удалена успешно.", "Успех");
				Close();
			}
			else
			{
				// For example, marker, "a", separator, "b", separator becomes a heading, "a", a
				// newline, "b" and a newline.
				errStr = errStr.Replace(errDelKeys.ToString(), "Ключи реестра, которые не удалились:\n"); 
				errStr = errStr.Replace(errDelFiles.ToString(), "Файлы и каталоги, которые не удалились:\n"); 
				errStr = errStr.Replace(fileWordsSeparator, '\n');
				MessageBox.Show(this, "Удаление завершено.\n" + errStr, "Частичный успех");
				Close();
			}
		}

		/// <summary>
		/// Check for files and directories that are left
		/// </summary>
		private void FinalCheck()
		{
			// Check into programm directory:
			string[] files = Directory.GetFiles( Application.StartupPath );
			foreach( string file in files )
			{
				// uninstall.exe is not counted as a leftover.
				if( Path.GetFileName( file ) != "uninstall.exe" )
					noFullDel = true;
			}

			// Check into programm directory:
			string[] dirs = Directory.GetDirectories( Application.StartupPath );
			if( dirs.Length > 0 )
				noFullDel = true;
			if( noFullDel )
			{
				// Without a file-error section, a bare marker is prepended so the next Replace can
				// put the startup folder first in that section.
				if( errStr.IndexOf(errDelFiles) == -1 )
					errStr = errDelFiles + errStr;
				errStr = errStr.Replace(errDelFiles.ToString(), errDelFiles + Application.StartupPath + "\n");
			}
		}

		/// <summary>
		/// Delete registry copies:
		/// </summary>
		private void DeleteRegistry()
		{
			/* is reg key exist */
			RegistryKey r;
			byte regMode = 0;
			string path = "";

			string badKeys = "";

			if( regToDel == null )	// nothing to deinstall
				return;
			if( regToDel[0] == null ) // nothing to deinstall
				return;
			
			for( int i = 0; i < regToDel.Length; i++ )
			{
				// Blank script lines give empty entries, which are skipped.
				if( regToDel[i] == "" )
					continue;

				// A key naming none of the three supported hives is reported as failed.
				regMode = GetRegMode( regToDel[i], out path );

				switch( regMode )
				{
					case 1: // HKEY_LOCAL_MACHINE	
						r = Registry.LocalMachine;
						break;
					case 2: // HKEY_CURRENT_USER
						r = Registry.CurrentUser;
						break;
					case 3: // HKEY_CLASSES_ROOT
						r = Registry.ClassesRoot;
						break;
					default:
						badKeys = badKeys + regToDel[i] + fileWordsSeparator;
						continue;
				}
				
				try
				{
					// A missing key or a denied deletion throws and is reported.
					r.DeleteSubKeyTree(path);	 /* there are right */
				}
				catch
				{
					badKeys = badKeys + regToDel[i] + fileWordsSeparator;
				}
				r.Close();	/* freed the keys */
			} /*for */
			if( badKeys != "" )
				errStr = errStr + errDelKeys + badKeys;
		}
		
		private byte GetRegMode( string s, out string path )
		{
			// The path is everything after the first backslash, and the hive is matched anywhere
			// in the string. For example, "HKEY_CURRENT_USER\Software\X" gives "Software\X" and
			// mode 2. With no backslash, IndexOf returns -1, so the path becomes the whole string.
			path = s.Substring( s.IndexOf('\\') + 1 );
			if( s.IndexOf("HKEY_LOCAL_MACHINE") != -1 )
				return 1;
			if( s.IndexOf("HKEY_CURRENT_USER") != -1 )
				return 2;
			if( s.IndexOf("HKEY_CLASSES_ROOT") != -1 )
				return 3;
			return 0;
		}

		private void DeleteFiles()
		{
			string badFiles = "";
			
			// Walks backward, so later entries go first; a directory listed before its files is
			// removed after them.
			for( int i = filesToDel.Length - 1; i >=0 ; i-- )
			{
				if( filesToDel[i] == "" )
					continue;

				// No prefix deletes a file, '?' deletes an empty directory, and '!' deletes a
				// directory with its contents.
				if( ( filesToDel[i][0] != '!' ) && ( filesToDel[i][0] != '?' ) )
				{
					try
					{
						File.Delete( filesToDel[i] );
					}
					catch
					{
						badFiles = badFiles + filesToDel[i] + fileWordsSeparator;
					}
				}
				// Delete single dir, that must be empty:
				else if( filesToDel[i][0] == '?' )
				{
					// Strips the prefix, so a failure is reported under the bare path.
					filesToDel[i] = filesToDel[i].Remove( 0, 1 );
					try
					{
						Directory.Delete( filesToDel[i] );
					}
					catch
					{
						badFiles = badFiles + filesToDel[i] + fileWordsSeparator;
					}
				}
				/* advanced mode to delete files */
				else 
				{
					filesToDel[i] = filesToDel[i].Remove( 0, 1 );
					try
					{
						DelDir( filesToDel[i] );
					}
					catch
					{
						badFiles = badFiles + filesToDel[i] + fileWordsSeparator;
					}
				}
			}
			
			if( badFiles != "" )
				errStr = errStr + errDelFiles + badFiles;
		}
		
		/// <summary>
		/// Any exception propagates to DeleteFiles, which reports only the top path.
		/// </summary>
		private void DelDir( string path )
		{
			string[] files = Directory.GetFiles(path);
			string[] dirs = Directory.GetDirectories(path);

			foreach( string f in files )
				File.Delete( f );
			foreach( string d in dirs )
				DelDir( d );
			Directory.Delete(path,true);
		}

		
	}
}
