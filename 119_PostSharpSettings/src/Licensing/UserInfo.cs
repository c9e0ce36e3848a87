/*
 * Finds the current user's email address and wraps it, with newsletter choices, in a bindable
 * object. It tries three sources in turn and takes the first non-null answer: a per-user registry
 * key of connected IDE users, an Active Directory search by account name, and the default
 * messaging profile in the registry. The lookup runs once on a background task that
 * BeginGetUserEmail starts and static fields share. GetInstance waits briefly for that task, falls
 * back to a synchronous lookup, and stores the result for later instances. Each instance holds an
 * editable address, a format check on it and one newsletter registration per offer.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using System;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable 1591, 1570

namespace PostSharp.Settings.Licensing
{
    // We use also UserInfo in the main logon window so it must be fast.
    // It seems that acquiring EmailAddress from AD can take some time.
    // So it's a good idea to acquire it asynchronously and after that
    // return it quickly.
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class UserInfo
    {
        /// <summary>
        /// Empty default makes HasEmailAddress false until an address is set.
        /// </summary>
        private const string defaultEmailAddress = "";
        /// <summary>
        /// Created at most once and reused by every later call, so the slow lookup is normally
        /// started early and read later.
        /// </summary>
        private static Task<string> getUserEmailTask;
        /// <summary>
        /// Null means either not resolved yet or no source found an address, so in both cases the
        /// next GetInstance runs the lookup again.
        /// </summary>
        private static string userEmail;

        public UserInfo(string email, ILicenseRegistrationManager licenseRegistrationManager)
        {
            // A null or empty lookup result keeps the empty default instead of storing null.
            if (!string.IsNullOrEmpty(email))
            {
                EmailAddress = email;
            }
            // One registration is built per offer, in the order the manager yields them.
            NewsletterRegistrations = new AdvisableCollection<NewsletterRegistration>(Enumerable.Select(licenseRegistrationManager.NewsletterOffers, (NewsletterOffer o) => new NewsletterRegistration(o)));
        }

        public static void BeginGetUserEmail()
        {
            LazyInitializer.EnsureInitialized(ref getUserEmailTask, () => Task.Run(GetUserEmailImpl));
        }

        private static string GetUserEmailImpl()
        {
            // Each helper returns null on any failure, so the ?? chain falls through to the next
            // source.
            return (Helper.GetEmailFromVisualStudioRegistry() ?? Helper.GetEmailFromActiveDirectory()) ?? Helper.GetEmailFromWindowsProfileRegistry();
        }

        [Child]
        public AdvisableCollection<NewsletterRegistration> NewsletterRegistrations { get; }

        public string EmailAddress { get; set; } = defaultEmailAddress;

        public bool HasEmailAddress
        {
            get
            {
                string text = EmailAddress;
                // Null or empty text is rejected before the regex runs.
                if (!(text == null || text.Length <= 0) && !(text == ""))
                {
                    return Regex.IsMatch(text, "^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\\.)+(?:[a-z]{2,})$", RegexOptions.IgnoreCase);
                }
                return false;
            }
        }

        private static string GetEmailAddressFromWindowsProfileRegistry()
        {
            char[] trimChars = new char[3]
            {
            ' ',
            '\0',
            '\t'
            };
            // The profile name read here selects which profile subkey is opened on the next line.
            string text = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles", "DefaultProfile", null) as string;
            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles\\" + text);
            if (text != null)
            {
                // The first subkey holding the named value wins; later subkeys are not read.
                string[] subKeyNames = registryKey.GetSubKeyNames();
                foreach (string name in subKeyNames)
                {
                    object value = registryKey.OpenSubKey(name).GetValue("001f6607");
                    if (value != null)
                    {
                        // The value is stored as UTF-16 bytes, so it is decoded as Unicode and
                        // stripped of surrounding spaces, NULs and tabs.
                        return System.Text.Encoding.Unicode.GetString((byte[])value).Trim(trimChars);
                    }
                }   
            }
            return null;
        }

        public static UserInfo GetInstance(ILicenseRegistrationManager licenseRegistrationManager)
        {
            if (userEmail == null)
            {
                BeginGetUserEmail();
                // A finished task is read at once; otherwise the caller blocks for up to 1000 ms.
                if (getUserEmailTask.IsCompleted || getUserEmailTask.Wait(1000))
                {
                    userEmail = getUserEmailTask.Result;
                }
                else
                {
                    // On timeout the same lookup runs again on the calling thread and blocks until
                    // it ends, while the background task keeps running.
                    userEmail = GetUserEmailImpl();
                }
            }
            // Every call returns a fresh instance; only the address is shared.
            return new UserInfo(userEmail, licenseRegistrationManager);
        }

        public override string ToString()
        {
            return "Email=" + EmailAddress;
        }

        private static class Helper
        {
            public static string GetEmailFromVisualStudioRegistry()
            {
                try
                {
                    Microsoft.Win32.RegistryKey connectedUserKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\VSCommon\\ConnectedUser");
                    string[] subKeyNames = connectedUserKey?.GetSubKeyNames();
                    // A missing key or a key without subkeys means there is no source here.
                    if (subKeyNames == null || subKeyNames.Length == 0)
                    {
                        return null;
                    }

                    // Parallel to subKeyNames, so each name's version sits at the same index.
                    int[] versions = new int[subKeyNames.Length];
                    for (int i = 0; i < subKeyNames.Length; i++)
                    {
                        // "IdeUser" gives 0, "IdeUserV5" gives 5, and any other name gives -1.
                        Match match = Regex.Match(subKeyNames[i], "^IdeUser(?:V(?<version>\\d+))?$");
                        if (!match.Success)
                        {
                            versions[i] = -1;
                        }
                        else
                        {
                            string version = match.Groups["version"]?.Value;
                            if (string.IsNullOrEmpty(version))
                            {
                                versions[i] = 0;
                            }
                            else if (!int.TryParse(version, out versions[i]))
                            {
                                versions[i] = -1;
                            }
                        }
                    }

                    // Sorts the names by their versions in ascending order, so the reverse loop
                    // below tries the highest version first and non-matching names last.
                    Array.Sort(versions, subKeyNames);

                    for (int i = subKeyNames.Length - 1; i >= 0; i--)
                    {
                        string cacheKeyName = subKeyNames[i] + "\\Cache";
                        // A missing Cache subkey or a non-string value gives null, and the loop
                        // moves on.
                        string email = connectedUserKey.OpenSubKey(cacheKeyName)?.GetValue("EmailAddress") as string;
                        if (!string.IsNullOrWhiteSpace(email))
                        {
                            return email;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            public static string GetEmailFromActiveDirectory()
            {
                try
                {
                    // The search runs only when the process has a user domain name.
                    if (!string.IsNullOrEmpty(Environment.UserDomainName))
                    {
                        using (DirectorySearcher searcher = new DirectorySearcher())
                        {
                            // Escaping stops characters in the user name from changing the filter,
                            // so "a*b" becomes "a\2ab".
                            searcher.Filter = "(samaccountname=" + EscapeLdapFilterValue(Environment.UserName) + ")";
                            searcher.PropertiesToLoad.Add("mail");
                            SearchResult result = searcher.FindOne();
                            if (result != null)
                            {
                                return GetValue(result.Properties["mail"]);
                            }
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            private static string EscapeLdapFilterValue(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    // Null or empty input is returned unchanged.
                    return value;
                }

                StringBuilder builder = new StringBuilder(value.Length);
                foreach (char c in value)
                {
                    switch (c)
                    {
                        // Each special character is replaced by a backslash and its two-digit hex
                        // code.
                        case '\\': builder.Append("\\5c"); break;
                        case '*': builder.Append("\\2a"); break;
                        case '(': builder.Append("\\28"); break;
                        case ')': builder.Append("\\29"); break;
                        case '\0': builder.Append("\\00"); break;
                        default: builder.Append(c); break;
                    }
                }
                return builder.ToString();
            }

            private static string GetValue(ResultPropertyValueCollection property)
            {
                // Only a single value counts; zero or several values give null.
                if (property.Count == 1)
                {
                    return property[0] as string;
                }
                return null;
            }

            public static string GetEmailFromWindowsProfileRegistry()
            {
                try
                {
                    // Any exception from the registry reads, such as a missing key, becomes null
                    // here.
                    return UserInfo.GetEmailAddressFromWindowsProfileRegistry();
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
