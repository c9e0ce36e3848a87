/*
 * Looks up the current user's email address, first in Active Directory and then in the local
 * registry, and caches the result as a shared instance. BeginGetUserInfo starts that lookup once
 * on a thread-pool task. GetInstance reuses the task, waits at most one second for it, and
 * otherwise reads the registry synchronously. Each instance holds an address that defaults to a
 * placeholder, three newsletter flags and an areas-of-interest set. The class aspects add
 * property-change notification and reader-writer locking.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class UserInfo
    {
        /// <summary>
        /// Shared by BeginGetUserInfo and GetInstance, so a lookup started early can serve a later
        /// GetInstance call.
        /// </summary>
        private static Task<UserInfo> getUserInfoTask;
        private static UserInfo instance;

        public static void BeginGetUserInfo()
        {
            // Once a task is stored here, later calls leave it in place and start no further
            // lookup.
            LazyInitializer.EnsureInitialized(
                ref getUserInfoTask,
                () => Task<UserInfo>.Run( 
                    (System.Func<UserInfo>) GetUserInfoImpl ) );
        }


        private static UserInfo GetUserInfoImpl()
        {
            // The directory helper yields null outside a domain, when nothing matches, or on any
            // exception. The registry helper always returns an instance, so this result is never
            // null.
            return
                Helper.GetUserInfoFromActiveDirectory() ??
                Helper.GetUserInfoFromRegistry();
        }

        private const string defaultEmailAddress = "me@email.org";

        private string emailAddress = defaultEmailAddress;

        public UserInfo( string email )
        {
            // A null or empty argument keeps the placeholder address, so an object built here
            // never starts with a null EmailAddress.
            if ( !string.IsNullOrEmpty( email ) )
            {
                this.EmailAddress = email;
            }
        }

        public string EmailAddress
            { get { return this.emailAddress; } set { this.emailAddress = value; } }

        public bool HasEmailAddress
        {
            get
            {
                return
                    !string.IsNullOrEmpty( this.EmailAddress ) && 
                    this.EmailAddress != defaultEmailAddress
                    && Regex.IsMatch( this.EmailAddress, @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+(?:[a-z]{2,})$", RegexOptions.IgnoreCase );
            }
        }

        private bool criticalNews;
        public bool CriticalNews { get {return this.criticalNews;} set {this.criticalNews=value;} }

        private bool otherNews = false;
        public bool OtherNews { get { return this.otherNews; } set { this.otherNews=value;} }

        private bool earlyAccessNews;
        public bool EarlyAccessNews { get {return this.earlyAccessNews;} set {this.earlyAccessNews=value;} }

        [Child]
        [Required]
        private AreasOfInterestSet areasOfInterest = new AreasOfInterestSet();
        public AreasOfInterestSet AreasOfInterest { get {return this.areasOfInterest;} set {this.areasOfInterest=value;} }

        private string otherAreaOfInterest;
        public string OtherAreaOfInterest { get { return this.otherAreaOfInterest; } set { this.otherAreaOfInterest=value;} }

        /// <summary>
        /// Only the three newsletter flags count; the areas-of-interest fields do not affect this.
        /// </summary>
        public bool HasAnyNewsletter
        {
            get
            {
                return
                    this.CriticalNews ||
                    this.OtherNews ||
                    this.EarlyAccessNews;
            }
        }

        private static string GetEmailAddressFromRegistry()
        {
            // Decoded registry bytes may carry NUL padding, which must not stay in the address.
            char[] charsToTrim = { ' ', '\x0000', '\x0009' };
            string profile = Registry.GetValue( @"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles", "DefaultProfile", null ) as string;
            RegistryKey profileKey = Registry.CurrentUser.OpenSubKey( @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\" + profile );
            if ( profile != null )
            {
                // The first subkey that has the value wins, so subkey enumeration order decides
                // which address is returned.
                foreach ( string subKeyName in profileKey.GetSubKeyNames() )
                {
                    byte[] data = (byte[]) profileKey.OpenSubKey( subKeyName ).GetValue( "001f6607" );
                    if ( data != null )
                    {
                        // Encoding.Unicode reads the bytes as UTF-16 little-endian.
                        return System.Text.Encoding.Unicode.GetString( data ).Trim( charsToTrim );
                    }
                }
            }

            return null;
        }

        // This method is intentionally implemented this way because it is possible that
        // BeginGetUserInfo is not called before, if the package doesn't need a valid license.
        public static UserInfo GetInstance()
        {
            if (instance == null)
            {
                BeginGetUserInfo();

                // IsCompleted avoids blocking when the result is ready; otherwise the caller
                // blocks for at most 1000 ms.
                if (getUserInfoTask.IsCompleted || getUserInfoTask.Wait(1000))
                {
                    instance = getUserInfoTask.Result;
                }
                else
                {
                    // On timeout the registry result is cached for good, and the directory result
                    // that arrives later is never used.
                    instance = Helper.GetUserInfoFromRegistry();
                }
            }

            return instance;
        }

        public override string ToString()
        {
            // Only the address is shown, not the newsletter flags or interests.
            return "Email=" + this.EmailAddress;
        }

        private static class Helper
        {
            public static UserInfo GetUserInfoFromActiveDirectory()
            {
                try 
                {
                    if (!string.IsNullOrEmpty(Environment.UserDomainName))
                    {
                        using (var searcher = new DirectorySearcher())
                        {
                            // The user name is escaped so its characters cannot change the filter;
                            // for example "a(b" becomes "a\28b".
                            searcher.Filter = "(samaccountname=" + EscapeLdapFilterValue(Environment.UserName) + ")";
                            // Only the mail attribute is requested, since it is the only value
                            // read from the result.
                            searcher.PropertiesToLoad.Add("mail");

                            var result = searcher.FindOne();
                            if (result != null)
                            {
                                // A missing, multi-valued or non-string mail attribute becomes
                                // null, which leaves the placeholder address.
                                return new UserInfo(GetValue(
                                    result.Properties["mail"]));
                            }
                        }
                    }
                }
                catch
                {}

                // Any failure, such as an unreachable domain, lands here, so the caller falls back
                // to the registry.
                return null;
            }

            private static string EscapeLdapFilterValue(string value)
            {
                // Null or empty input is returned as it is, without allocating a builder.
                if ( string.IsNullOrEmpty( value ) )
                {
                    return value;
                }

                StringBuilder builder = new StringBuilder();
                foreach ( char c in value )
                {
                    switch ( c )
                    {
                        case '\\':
                            builder.Append( @"\5c" );
                            break;
                        case '*':
                            builder.Append( @"\2a" );
                            break;
                        case '(':
                            builder.Append( @"\28" );
                            break;
                        case ')':
                            builder.Append( @"\29" );
                            break;
                        case '\0':
                            builder.Append( @"\00" );
                            break;
                        default:
                            builder.Append( c );
                            break;
                    }
                }

                return builder.ToString();
            }

            private static string GetValue(ResultPropertyValueCollection property)
            {
                // Exactly one value is required; zero or several values give null instead of
                // picking one.
                if ( property.Count == 1 )
                {
                    return property[0] as string;
                }
                else
                {
                    return null;
                }
            }


            public static UserInfo GetUserInfoFromRegistry()
            {
                try {
                    // Any exception while reading the registry, including a missing profile key,
                    // falls through to the placeholder instance below.
                    return new UserInfo(GetEmailAddressFromRegistry());
                }
                catch 
                {
                    return new UserInfo((string)null);
                }    
            }
        }


    }
}
