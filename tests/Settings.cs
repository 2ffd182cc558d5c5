using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;

namespace TordaDor.Tests
{
    /// <summary>
    /// Changes one setting of Web.config for the length of a test, as an edited Web.config would;
    /// disposing puts the old value back.
    /// </summary>
    public sealed class Settings : IDisposable
    {
        private readonly Action restore;

        private Settings(Action restore)
        {
            this.restore = restore;
        }

        public static Settings AppSetting(string key, string value)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            string old = settings[key];
            settings[key] = value;
            return new Settings(() => settings[key] = old);
        }

        public static Settings ConnectionString(string name, string value)
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[name];
            // Mono keeps the element's read-only flag in the field readOnly.
            typeof(ConfigurationElement).GetField("readOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(setting, false);
            string old = setting.ConnectionString;
            setting.ConnectionString = value;
            return new Settings(() => setting.ConnectionString = old);
        }

        public void Dispose()
        {
            restore();
        }
    }
}
