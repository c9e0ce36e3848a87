using System;

namespace PostSharp.Platform
{
    /// <summary>
    /// A key of the registry (or of a stand-in for it), as handed out by <see cref="IRegistryService"/>.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        string[] GetSubKeyNames();

        IRegistryKey CreateSubKey( string subKey );

        void DeleteSubKey( string subKey );

        string[] GetValueNames();

        object GetValue( string name, object defaultValue );

        void SetDWordValue( string name, int value );

        void DeleteValue( string name, bool throwOnMissingSubKey );

        void Close();
    }
}
