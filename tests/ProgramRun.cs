using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigDOTNETforCARCASION.Tests
{
	/// <summary>
	/// Starts the program through its entry point in an AppDomain of its own, as a fresh start of it,
	/// clicks one of its buttons and reads and closes the message box that follows.
	/// </summary>
	static class ProgramRun
	{
		public static AppDomain FreshStart()
		{
			// Mono cannot read back a policy that it saved: each start gets the plain one of stubs/ again.
			string baseline = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "security.config");
			IEnumerator levels = SecurityManager.PolicyHierarchy();
			while (levels.MoveNext())
				File.Copy(baseline, ((PolicyLevel)levels.Current).StoreLocation, true);
			return AppDomain.CreateDomain("Rechtevergabe", null, AppDomain.CurrentDomain.SetupInformation);
		}

		/// <summary>The policy level with that label, as the domain that calls this has loaded it.</summary>
		public static PolicyLevel Level(string label)
		{
			IEnumerator levels = SecurityManager.PolicyHierarchy();
			while (levels.MoveNext())
				if (((PolicyLevel)levels.Current).Label == label)
					return (PolicyLevel)levels.Current;
			return null;
		}

		/// <summary>Runs Main in the domain and clicks the button; fails unless Main returns within a minute.</summary>
		public static void Click(AppDomain domain, string button)
		{
			domain.SetData("button", button);
			Thread main = new Thread(delegate() { domain.DoCallBack(RunMain); });
			main.IsBackground = true;
			main.Start();
			Assert.True(main.Join(TimeSpan.FromMinutes(1)), "Main did not return");
		}

		static void RunMain()
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			timer.Tick += new EventHandler(Tick);
			timer.Start();
			typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
			timer.Stop();
		}

		static void Tick(object sender, EventArgs e)
		{
			AppDomain domain = AppDomain.CurrentDomain;
			foreach (Form form in Application.OpenForms)
			{
				if (!(form is Form1))
				{
					domain.SetData("message", form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
					form.Close();
					return;
				}
				else if (domain.GetData("title") == null)
				{
					domain.SetData("title", form.Text);
					foreach (Control control in form.Controls)
						if (control.Text.Replace("&", "") == (string)domain.GetData("button"))
							form.BeginInvoke(new MethodInvoker(((Button)control).PerformClick));
				}
			}
		}
	}
}
