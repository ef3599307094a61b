/*
 * Tests the "Berechtigungen setzen" button by starting the program in a fresh domain, clicking the
 * button and checking the message box text, the registry values and the saved machine security
 * policy. Registry and policy set-up run inside the program's domain through DoCallBack. Results
 * come back through that domain's data slots "message", "registry" and "flags". Each test breaks
 * one precondition: stale policy entries, an unsavable policy file, or a missing zone value.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using Microsoft.Win32;
using Xunit;

namespace ConfigDOTNETforCARCASION.Tests
{
	/// <summary>"Berechtigungen setzen", on the Windows machine that stubs/windows-host lays down.</summary>
	public class SetPermissionsTests
	{
		const string Settings = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\";
		/// <summary>
		/// Each WrittenValues entry has the form key path, backslash, value name, "=", expected
		/// value; ClearRegistry and ReadRegistry both split entries on that layout.
		/// </summary>
		const string IEHosting = "Microsoft\\.NETFramework\\EnableIEHosting=1";

		/// <summary>
		/// Order matters: ReadRegistry returns its strings in this same order, and Assert.Equal
		/// compares the arrays element by element.
		/// </summary>
		static readonly string[] WrittenValues = {
			"HKEY_LOCAL_MACHINE\\Software\\" + IEHosting,
			"HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\" + IEHosting,
			"HKEY_CURRENT_USER\\Software\\" + IEHosting,
			"HKEY_CURRENT_USER\\Software\\Wow6432Node\\" + IEHosting,
			Settings + "ZoneMap\\Domains\\portal.example\\app\\http=3",
			Settings + "ZoneMap\\Domains\\portal.example\\app\\https=2",
			Settings + "ZoneMap\\Domains\\portal.example\\test\\http=3",
			Settings + "ZoneMap\\Domains\\portal.example\\test\\https=2",
		};

		/// <summary>
		/// Callers pass "Framework" and "Framework64" so both CONFIG folders under windir can be
		/// compared; Path.Combine throws if windir is unset.
		/// </summary>
		static string Config(string framework)
		{
			return Path.Combine(Environment.GetEnvironmentVariable("windir"), "Microsoft.NET", framework, "v2.0.50727", "CONFIG");
		}

		[Fact]
		public void GrantsThePermissionsAndPutsThePortalInTrustedSites()
		{
			// Stale cache files in both folders and a missing 64-bit security.config let the
			// asserts at the end show that the click deletes every cache file and writes the
			// 64-bit file as a byte-for-byte copy of the 32-bit one.
			File.WriteAllText(Path.Combine(Config("Framework"), "security.config.cch.1234.5678"), "");
			File.WriteAllText(Path.Combine(Config("Framework64"), "security.config.cch.8765.4321"), "");
			File.Delete(Path.Combine(Config("Framework64"), "security.config"));
			AppDomain domain = ProgramRun.FreshStart();
			domain.DoCallBack(ClearRegistry);
			// Adds old groups named after both hosts plus "unrelated". The later asserts expect
			// exactly one group per host, so the old ones must be replaced, while "unrelated" must
			// remain.
			domain.DoCallBack(AddStaleGroups);

			ProgramRun.Click(domain, "Berechtigungen setzen");

			Assert.Equal("Berechtigungen erfolgreich gesetzt.", domain.GetData("message"));
			domain.DoCallBack(ReadRegistry);
			Assert.Equal(WrittenValues, (string[])domain.GetData("registry"));
			// ClearRegistry seeds 1000001 (65). Expecting 1000011 (67) means the click sets only
			// the bit of value 2 and keeps the others.
			Assert.Equal(Convert.ToInt32("1000011", 2), domain.GetData("flags"));
			AppDomain.Unload(domain);

			// Read as saved: Mono makes no UrlMembershipCondition from XML.
			SecurityElement machine = SecurityElement.FromString(File.ReadAllText(ProgramRun.Level("Machine").StoreLocation));
			NamedPermissionSet set = new NamedPermissionSet("carcasion");
			set.FromXml(Assert.Single(Children(machine.SearchForChildByTag("NamedPermissionSets")), e => e.Attribute("Name") == "carcasion"));
			// Seven permissions: the six unrestricted types checked below plus SecurityPermission
			// with exactly four flags.
			Assert.Equal(7, set.Count);
			foreach (Type type in new Type[] { typeof(EnvironmentPermission), typeof(FileDialogPermission), typeof(FileIOPermission), typeof(UIPermission), typeof(System.Net.WebPermission), typeof(ReflectionPermission) })
				Assert.True(((IUnrestrictedPermission)set.GetPermission(type)).IsUnrestricted(), type.Name);
			Assert.Equal(SecurityPermissionFlag.UnmanagedCode | SecurityPermissionFlag.Assertion | SecurityPermissionFlag.SkipVerification | SecurityPermissionFlag.SerializationFormatter,
				((SecurityPermission)set.GetPermission(typeof(SecurityPermission))).Flags);
			SecurityElement[] groups = Children(machine.SearchForChildByTag("CodeGroup"));
			foreach (string host in new string[] { "app.portal.example", "test.portal.example" })
			{
				SecurityElement group = Assert.Single(groups, e => e.Attribute("Name") == host);
				Assert.Equal(new UrlMembershipCondition("https://" + host + "/*").ToXml().ToString(), group.SearchForChildByTag("IMembershipCondition").ToString());
				Assert.Equal("carcasion", group.SearchForChildByTag("PermissionSet").Attribute("Name"));
			}
			Assert.Contains(groups, e => e.Attribute("Name") == "unrelated");

			Assert.Empty(Directory.GetFiles(Config("Framework"), "security.config.cch*"));
			Assert.Empty(Directory.GetFiles(Config("Framework64"), "security.config.cch*"));
			Assert.Equal(File.ReadAllBytes(Path.Combine(Config("Framework"), "security.config")), File.ReadAllBytes(Path.Combine(Config("Framework64"), "security.config")));
		}

		[Fact]
		public void AnUnsavablePolicyEndsInTheErrorMessageAndTheRegistryIsStillWritten()
		{
			AppDomain domain = ProgramRun.FreshStart();
			string store = ProgramRun.Level("Machine").StoreLocation;
			domain.DoCallBack(ClearRegistry);
			// The machine policy file becomes a directory, so the program's save fails.
			domain.DoCallBack(MakeMachineStoreAFolder);
			try
			{
				ProgramRun.Click(domain, "Berechtigungen setzen");
			}
			finally
			{
				// Runs even if Click's assert fails, so later FreshStart calls can copy the
				// baseline file to this path again.
				Directory.Delete(store);
			}

			string message = (string)domain.GetData("message");
			Assert.StartsWith("Fehler beim Setzen der notwendigen Berechtigungen", message);
			// The reason must be one non-empty line between a blank line and a line break.
			Assert.Matches("Grund: \r\n\r\n[^\r]+\r\n", message);
			Assert.EndsWith("führen diese als Administrator aus. Bei Problemen wenden Sie sich bitte an unseren Support.", message);
			domain.DoCallBack(ReadRegistry);
			// The registry part must still be written although saving the policy failed.
			Assert.Equal(WrittenValues, (string[])domain.GetData("registry"));
			AppDomain.Unload(domain);
		}

		[Fact]
		public void AMissingZoneFlagsValueEndsInTheRegistryMessage()
		{
			AppDomain domain = ProgramRun.FreshStart();
			domain.DoCallBack(ClearRegistry);
			domain.DoCallBack(DeleteZoneFlags);
			ProgramRun.Click(domain, "Berechtigungen setzen");
			// Runs again after the click to restore Flags and remove whatever the program wrote.
			domain.DoCallBack(ClearRegistry);
			string message = (string)domain.GetData("message");
			AppDomain.Unload(domain);

			Assert.StartsWith("Registry-Werte konnten nicht geschrieben werden.\r\n", message);
			Assert.EndsWith("Bei Problemen wenden Sie sich bitte an unseren Support.", message);
		}

		static SecurityElement[] Children(SecurityElement element)
		{
			return element.Children.Cast<SecurityElement>().ToArray();
		}

		// The callbacks below run in the program's domain.

		static void ClearRegistry()
		{
			foreach (string written in WrittenValues)
			{
				// Cuts at the last backslash to get the key holding the value. For example, the
				// first entry yields HKEY_LOCAL_MACHINE\Software\Microsoft\.NETFramework, and that
				// whole subtree is deleted.
				string key = written.Substring(0, written.LastIndexOf('\\'));
				RegistryKey hive = key.StartsWith("HKEY_LOCAL_MACHINE") ? Registry.LocalMachine : Registry.CurrentUser;
				// false makes a key that is already missing no error.
				hive.DeleteSubKeyTree(key.Substring(key.IndexOf('\\') + 1), false);
			}
			// Re-creates the Zones\2 key with a known Flags value, which DeleteZoneFlags and the
			// flags assert rely on.
			Registry.SetValue(Settings + "Zones\\2", "Flags", Convert.ToInt32("1000001", 2), RegistryValueKind.DWord);
		}

		static void AddStaleGroups()
		{
			CodeGroup root = ProgramRun.Level("Machine").RootCodeGroup;
			foreach (string name in new string[] { "app.portal.example", "unrelated", "test.portal.example" })
			{
				UnionCodeGroup group = new UnionCodeGroup(new AllMembershipCondition(), new PolicyStatement(new PermissionSet(PermissionState.None)));
				group.Name = name;
				root.AddChild(group);
			}
		}

		static void DeleteZoneFlags()
		{
			// OpenSubKey returns null if the key is missing, so ClearRegistry has to run first to
			// create it.
			Registry.CurrentUser.OpenSubKey(Settings.Substring(Settings.IndexOf('\\') + 1) + "Zones\\2", true).DeleteValue("Flags");
		}

		static void MakeMachineStoreAFolder()
		{
			string store = ProgramRun.Level("Machine").StoreLocation;
			File.Delete(store);
			Directory.CreateDirectory(store);
		}

		static void ReadRegistry()
		{
			string[] read = new string[WrittenValues.Length];
			for (int i = 0; i < read.Length; i++)
			{
				// For "…\Domains\portal.example\app\http=3", name is the part before "=". The key
				// is the part before "http", and the read value is appended, so a missing value
				// gives "…\http=" and fails the compare.
				string name = WrittenValues[i].Substring(0, WrittenValues[i].IndexOf('='));
				int cut = name.LastIndexOf('\\');
				read[i] = name + "=" + Registry.GetValue(name.Substring(0, cut), name.Substring(cut + 1), null);
			}
			AppDomain.CurrentDomain.SetData("registry", read);
			AppDomain.CurrentDomain.SetData("flags", Registry.GetValue(Settings + "Zones\\2", "Flags", null));
		}
	}
}
