/*
 * A single window explains a set of rights and, on request, rewrites the Machine level of the .NET
 * Code Access Security policy so that code from two portal URLs gets a custom permission set. It
 * then deletes the framework's security.config.cch* files, copies the 32-bit security.config over
 * the 64-bit one, and sets EnableIEHosting to 1 under HKLM and HKCU, including their Wow6432Node
 * paths. Last it changes a bit in the HKCU Internet Settings zone 2 flags and maps two
 * portal.example hosts in ZoneMap. Each step's failure is collected into one message box, after
 * which the form closes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Net;
using Microsoft.Win32;
using System.IO;

namespace ConfigDOTNETforCARCASION
{
	/// <summary>
	/// The main window: a read-only explanation text and two buttons, one running the whole
	/// configuration, the other just closing the window.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button BtnSetPermissions;
		private System.Windows.Forms.Button BtnClose;
		private System.Windows.Forms.TextBox TxtExplanation;
		/// <summary>
		/// Designer container; stays null unless the designer adds components, which is why Dispose
		/// checks it first.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on explicit disposal, not from the finalizer
			// path.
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
			this.BtnSetPermissions = new System.Windows.Forms.Button();
			this.BtnClose = new System.Windows.Forms.Button();
			this.TxtExplanation = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// BtnSetPermissions
			// 
			this.BtnSetPermissions.Location = new System.Drawing.Point(64, 272);
			this.BtnSetPermissions.Name = "BtnSetPermissions";
			this.BtnSetPermissions.Size = new System.Drawing.Size(150, 23);
			this.BtnSetPermissions.TabIndex = 1;
			this.BtnSetPermissions.Text = "&Berechtigungen setzen";
			this.BtnSetPermissions.Click += new System.EventHandler(this.BtnSetPermissions_Click);
			// 
			// BtnClose
			// 
			this.BtnClose.Location = new System.Drawing.Point(340, 272);
			this.BtnClose.Name = "BtnClose";
			this.BtnClose.Size = new System.Drawing.Size(150, 23);
			this.BtnClose.TabIndex = 4;
			this.BtnClose.Text = "Fenster &schliessen";
			this.BtnClose.Click += new System.EventHandler(this.BtnClose_Click);
			// 
			// TxtExplanation
			// 
			this.TxtExplanation.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.TxtExplanation.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.TxtExplanation.ForeColor = System.Drawing.Color.Black;
			this.TxtExplanation.Location = new System.Drawing.Point(16, 8);
			this.TxtExplanation.Multiline = true;
			this.TxtExplanation.Name = "TxtExplanation";
			this.TxtExplanation.ReadOnly = true;
			this.TxtExplanation.Size = new System.Drawing.Size(532, 248);
			this.TxtExplanation.TabIndex = 5;
			this.TxtExplanation.Text = "\"car.nortera\" verwendet für die Fotobearbeitung, den Import von externen Dokumenten und den Import von Kalkulationen eine lokale Komponente, die automatisch über die Web-Seite heruntergeladen wird. Damit diese ausgeführt werden kann, müssen auf Ihrem Rechner im sogenannten \".Net-Framework\" einige Berechtigungen vergeben werden.\r\n"
				+"Dieses Programm setzt die notwendigen Rechte im lokalen .Net-Framework.\r\n"
				+"\r\n"
				+"Folgende Rechte werden gesetzt:\r\n"
				+"1. Zugriff auf Umgebungsvariablen (für TEMP-Pfade)\r\n"
				+"2. Zugriff auf Dateidialoge (zum Importieren von Fotos und Kalkulationen)\r\n"
				+"3. Zugriff auf das Filesystem (zum Importieren von Fotos und Kalkulationen)\r\n"
				+"4. Erlauben von Direktzugriff auf Fotos (zum Ändern von Helligkeit und Kontrast)\r\n"
				+"5. Zugriff auf Benutzerschnittstelle (für Zwischenablage)\r\n"
				+"6. Zugriff auf Web-Interface (für Upload von Fotos und Dateien)\r\n"
				+"7. Zugriff auf .NET-Framework (Reflektion)";
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(562, 312);
			this.Controls.Add(this.TxtExplanation);
			this.Controls.Add(this.BtnClose);
			this.Controls.Add(this.BtnSetPermissions);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "Form1";
			this.Text = "Rechtevergabe app.portal.example";
			this.ResumeLayout(false);

		}

		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Runs the message loop on this form, so the program ends when either button closes
			// the window.
			Application.Run(new Form1());
		}

		/// <summary>
		/// Runs the steps in a fixed order: policy edit, cache cleanup, config copy, registry
		/// writes. Later steps run even when earlier ones fail.
		/// </summary>
		private void BtnSetPermissions_Click(object sender, System.EventArgs e)
		{
			// Collects error text; if it is still empty at the end, the run is reported as
			// successful.
			string str="";
			IEnumerator hierarchyEnumerator=null;
			try 
			{	
				// If the policy hierarchy cannot even be enumerated, the handler shows a hint to
				// run the file locally, closes the form and skips every later step.
				hierarchyEnumerator = SecurityManager.PolicyHierarchy();
			} 
			catch 
			{
				MessageBox.Show("Die Sicherheitseinstellungen Ihres Browsers lassen das Ausführen dieser Anwendung direkt aus dem Internet nicht zu."
					+"\r\nLaden Sie sich die Datei herunter und starten Sie diese lokal!");
				this.Close();
				return;
			}
			try 
			{
				// Only the level labelled "Machine" whose root group is named "All_Code" is
				// changed; other levels are walked but left as they are.
				while( hierarchyEnumerator.MoveNext()) 
				{
					PolicyLevel current = (PolicyLevel) hierarchyEnumerator.Current;

					CodeGroup cdMachine = current.RootCodeGroup;

					if (current.Label=="Machine")
					{
						if (cdMachine.Name=="All_Code")
						{
							// i is advanced only when nothing is removed, because RemoveChild
							// shifts the next child into slot i. Removing both named groups first
							// means repeated runs don't add duplicate groups.
							for(int i=0;i<cdMachine.Children.Count;)
							{
								if (((CodeGroup)(cdMachine.Children[i])).Name == "app.portal.example")
									cdMachine.RemoveChild((CodeGroup)cdMachine.Children[i]);
								else if ((((CodeGroup)(cdMachine.Children[i])).Name == "test.portal.example"))
									cdMachine.RemoveChild((CodeGroup)cdMachine.Children[i]);
								else
									i++;
							}
							// The old "carcasion" set is removed before the new one is added under
							// the same name, so rerunning replaces it.
							NamedPermissionSet carcasionPerm=null;
							carcasionPerm = current.GetNamedPermissionSet("carcasion");
							if(carcasionPerm != null)
								current.RemoveNamedPermissionSet("carcasion");

							PermissionSet myPermission=null;
							myPermission = current.GetNamedPermissionSet("FullTrust");

							IPermission eperm= new EnvironmentPermission(PermissionState.Unrestricted);
							IPermission fperm= new FileDialogPermission(PermissionState.Unrestricted);
							IPermission fiperm= new FileIOPermission(PermissionState.Unrestricted);
							IPermission sperm= new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
							IPermission aperm= new SecurityPermission(SecurityPermissionFlag.Assertion);
							IPermission scperm= new SecurityPermission(SecurityPermissionFlag.SkipVerification);
							IPermission serperm= new SecurityPermission(SecurityPermissionFlag.SerializationFormatter);
							IPermission uiperm= new UIPermission(PermissionState.Unrestricted);
							IPermission webperm= new WebPermission(PermissionState.Unrestricted);
							IPermission rpperm= new ReflectionPermission(PermissionState.Unrestricted);
							// Starts from an empty set so that it holds only the ten permissions
							// added below, not the set read from the policy just above.
							myPermission=new PermissionSet(PermissionState.None);
							myPermission.AddPermission(eperm);
							myPermission.AddPermission(fperm);
							myPermission.AddPermission(fiperm);
							myPermission.AddPermission(sperm);
							myPermission.AddPermission(aperm);
							myPermission.AddPermission(scperm);
							myPermission.AddPermission(serperm);
							myPermission.AddPermission(uiperm);
							myPermission.AddPermission(webperm);
							myPermission.AddPermission(rpperm);

							// Both URL groups below reference this named set through their
							// PolicyStatement.
							NamedPermissionSet carcasion = new NamedPermissionSet("carcasion",myPermission);
							current.AddNamedPermissionSet(carcasion);

							UrlMembershipCondition umcSite1 = new UrlMembershipCondition("https://app.portal.example/*");
							UnionCodeGroup ucgWeb1 = new UnionCodeGroup(umcSite1, new PolicyStatement(carcasion));
							ucgWeb1.Name = "app.portal.example";
							cdMachine.AddChild(ucgWeb1);
							UrlMembershipCondition umcSite2 = new UrlMembershipCondition("https://test.portal.example/*");
							UnionCodeGroup ucgWeb2 = new UnionCodeGroup(umcSite2, new PolicyStatement(carcasion));
							ucgWeb2.Name = "test.portal.example";
							cdMachine.AddChild(ucgWeb2);
							// Persists the changed hierarchy; until this call the edits exist only
							// in memory.
							SecurityManager.SavePolicy();
						}
					}
				}
			}
			catch(Exception exc)
			{
				// An exception whose message contains this phrase adds no error text, so the run
				// may still be reported as successful.
				if (-1==exc.Message.IndexOf("konnte nicht gelöscht werden, da er verwendet wurde"))
					str="Fehler beim Setzen der notwendigen Berechtigungen für die Client-Komponente von \"car.nortera\"."
						+"\r\nGrund: \r\n\r\n"+exc.Message+"\r\n\r\n";
			}
			// Deletes cached policy files matching security.config.cch*; each delete failure is
			// ignored. The 64-bit folder is checked only when the 32-bit folder exists.
			if(Directory.Exists(Environment.GetEnvironmentVariable("windir")+"\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG"))
			{
				string[] files = Directory.GetFiles(Environment.GetEnvironmentVariable("windir")+"\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG", "security.config.cch*");
				for(int i=0;i<files.Length;i++)
				{
					string strFile = files[i];
					try
					{
						File.Delete(strFile);
					}
					catch{}
				}
				if(Directory.Exists(Environment.GetEnvironmentVariable("windir")+"\\Microsoft.NET\\Framework64\\v2.0.50727\\CONFIG"))
				{
					files = Directory.GetFiles(Environment.GetEnvironmentVariable("windir")+"\\Microsoft.NET\\Framework64\\v2.0.50727\\CONFIG", "security.config.cch*");
					for(int i=0;i<files.Length;i++)
					{
						string strFile = files[i];
						try
						{
							File.Delete(strFile);
						}
						catch{}
					}
				}
			}
			try
			{
				// Overwrites the 64-bit security.config with the just-saved 32-bit file so both
				// frameworks see the same policy; any failure is silently ignored.
				File.Copy(Environment.GetEnvironmentVariable("windir")+"\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG\\security.config", Environment.GetEnvironmentVariable("windir")+"\\Microsoft.NET\\Framework64\\v2.0.50727\\CONFIG\\security.config", true);
			}
			catch{}
			try
			{
				RegistryKey rkey;
				RegistryKey skey;
				RegistryKey key;
				rkey=Registry.LocalMachine;
				// CreateSubKey opens the key or creates it if missing, returning it writable, so
				// SetValue works on skey.
				skey=rkey.CreateSubKey("Software\\Microsoft\\.NETFramework");
				key=rkey.OpenSubKey("Software\\Microsoft\\.NETFramework",true);
				skey.SetValue("EnableIEHosting", 1, RegistryValueKind.DWord);
				skey.Close();
				key.Close();
				skey=rkey.CreateSubKey("Software\\Wow6432Node\\Microsoft\\.NETFramework");
				skey.SetValue("EnableIEHosting", 1, RegistryValueKind.DWord);
				skey.Close();
				rkey.Close();

				// Repeats the same EnableIEHosting writes under HKEY_CURRENT_USER.
				rkey=Registry.CurrentUser;
				skey=rkey.CreateSubKey("Software\\Microsoft\\.NETFramework");
				key=rkey.OpenSubKey("Software\\Microsoft\\.NETFramework",true);
				skey.SetValue("EnableIEHosting", 1, RegistryValueKind.DWord);
				skey.Close();
				key.Close();
				skey=rkey.CreateSubKey("Software\\Wow6432Node\\Microsoft\\.NETFramework");
				skey.SetValue("EnableIEHosting", 1, RegistryValueKind.DWord);
				skey.Close();
				rkey.Close();
			}
			catch
			{
				str+="Registry-Werte konnten nicht geschrieben werden.\r\n";
			}

			try
			{
				RegistryKey rkey;
				RegistryKey skey;
				RegistryKey key;
				rkey=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Zones\\2",true);
				// Sets bit 1 of Flags while keeping every other bit: the value is padded to 32
				// binary digits and index 30 counts as bit 1. For example, Flags 0 becomes 2 and
				// Flags 5 becomes 7. A missing Flags value or key throws and adds the registry
				// error text.
				int i = (int)rkey.GetValue("Flags");
				string asString = System.Convert.ToString(i,2).PadLeft(32,'0');
				char[] chars = asString.ToCharArray();
				chars[30]='1';
				string outString = new string(chars, 0, chars.Length);
				int outCvrt = System.Convert.ToInt32(outString, 2);
				rkey.SetValue("Flags", outCvrt, RegistryValueKind.DWord);
				rkey.Flush();
				rkey.Close();

				// Creates portal.example with app and test subkeys under ZoneMap\Domains, so the
				// zone settings apply to those two hosts.
				rkey=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains",true);
				skey=rkey.CreateSubKey("portal.example");
				skey.Flush();
				key=skey.CreateSubKey("app");
				key.Flush();
				// Zone numbers follow the Zones key numbering used above: http gets 3, https gets
				// 2.
				key.SetValue("http",3,RegistryValueKind.DWord);
				key.SetValue("https",2,RegistryValueKind.DWord);
				key.Flush();
				key.Close();
				key=skey.CreateSubKey("test");
				key.Flush();
				key.SetValue("http",3,RegistryValueKind.DWord);
				key.SetValue("https",2,RegistryValueKind.DWord);
				key.Flush();
				key.Close();
				skey.Flush();
				skey.Close();
				rkey.Flush();
				rkey.Close();
			}
			catch
			{
				str+="Registry-Werte konnten nicht geschrieben werden.\r\n";
			}
			finally
			{
			}
			// Any collected error text gets a hint to download the file and run it as
			// administrator.
			if (str=="")
				str="Berechtigungen erfolgreich gesetzt.";
			else
				str+="\r\n\r\nLaden Sie die Datei bitte herunter (rechte Maustaste | Speichern unter) und führen diese als Administrator aus. Bei Problemen wenden Sie sich bitte an unseren Support.";
			MessageBox.Show(str);
			this.Close();
		}

		/// <summary>
		/// Closes the window without changing anything.
		/// </summary>
		private void BtnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
