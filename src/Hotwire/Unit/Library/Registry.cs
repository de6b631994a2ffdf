using System;
using System.IO;
using System.Windows.Forms;
using Ini;

namespace Hotwire.Unit.Library
{
    /// <summary>
    /// The unit's settings store: Registry.ini under Platform.Common.Paths.GetRegRoot.
    /// </summary>
    public class Registry
    {
        private string _RegRoot;

        public void Init()
        {
            _RegRoot = Platform.Common.Paths.GetRegRoot(Application.ExecutablePath);
            // Done here so SetAppSetting can write Registry.ini without creating the folder first.
            Directory.CreateDirectory(_RegRoot);
        }

        public void SetAppSetting(string name, string value)
        {
            // Init must run first; until then _RegRoot is null and Path.Combine throws.
            IniFile ini = new IniFile(Path.Combine(_RegRoot, "Registry.ini"));
            ini.IniWriteString("AppSettings", name, value);
        }
    }
}
