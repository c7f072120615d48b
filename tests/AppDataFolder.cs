using System;
using System.IO;
using System.Reflection;
using Xunit.Sdk;

[assembly: Tests.AppDataFolder]

namespace Tests
{
    /// <summary>
    /// Gives every test application data folders of its own, removed after it: Mono takes
    /// ApplicationData from XDG_CONFIG_HOME and LocalApplicationData from XDG_DATA_HOME, and the
    /// programs a test starts inherit them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AppDataFolderAttribute : BeforeAfterTestAttribute
    {
        private string _dir, _config, _data;

        public override void Before(MethodInfo methodUnderTest)
        {
            _dir = Path.Combine(Path.GetTempPath(), "appdata-" + Guid.NewGuid().ToString("N"));
            _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        }

        public override void After(MethodInfo methodUnderTest)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }
    }
}
