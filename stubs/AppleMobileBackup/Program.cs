// Stand-in for AppleMobileBackup.exe, the host program that IPhoneDevice.Backup runs for a phone
// that is not jailbroken. No phone can be attached here, so this plain stand-in backs up the
// folder that holds the phone's file system (the IPOD_PHONE_ROOT setting of the phone library
// stand-in): for "--backup --target SERIAL" every file under private/var/mobile and
// private/var/wireless is copied into <ApplicationData>/Apple Computer/MobileSync/Backup/SERIAL/
// under the name IPhoneDevice's paths expect: the SHA-1 of "HomeDomain-" or "WirelessDomain-"
// and the file's path under that folder, then ".mddata". Backup starts it by its bare name, so
// it is found like any program: in the current directory or on PATH (the build marks it
// executable, which Mono needs to start it).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AppleMobileBackup
{
	static class Program
	{
		static void Main(string[] args)
		{
			string serial = args[Array.IndexOf(args, "--target") + 1];
			string root = Environment.GetEnvironmentVariable("IPOD_PHONE_ROOT");
			string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "MobileSync", "Backup", serial);
			Directory.CreateDirectory(backup);
			Copy(Path.Combine(root, "private/var/mobile"), "HomeDomain-", backup);
			Copy(Path.Combine(root, "private/var/wireless"), "WirelessDomain-", backup);
		}

		static void Copy(string dir, string domain, string backup)
		{
			if (!Directory.Exists(dir))
				return;
			using (SHA1 sha1 = SHA1.Create())
			{
				foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
				{
					string name = domain + file.Substring(dir.Length + 1).Replace('\\', '/');
					StringBuilder hash = new StringBuilder();
					foreach (byte b in sha1.ComputeHash(Encoding.UTF8.GetBytes(name)))
						hash.Append(b.ToString("x2"));
					File.Copy(file, Path.Combine(backup, hash + ".mddata"), true);
				}
			}
		}
	}
}
