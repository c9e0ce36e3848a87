/*
 * Gathers the current user's contact details for licensing settings: a background task first
 * queries Active Directory for the logged-on account and, if that yields nothing, builds the
 * details from Office and mail-profile registry values under HKEY_CURRENT_USER. GetInstance starts
 * that task through BeginGetUserInfo, waits briefly, and caches the outcome in a static field,
 * reading the registry directly when the task is slow. The registry path splits a free-form full
 * name into two parts with a small rule-based parser that skips salutations, suffixes and
 * parenthesized words and normalizes capitalization. Lookup errors are caught, so callers get a
 * partly or wholly empty object rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.DirectoryServices;
using System.Threading;
using System.Text.RegularExpressions;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// The PostSharp Patterns attributes request property-change notification and reader-writer
    /// locking for instances, and mark areasOfInterest as a required child object.
    /// </summary>
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class UserInfo
    {
        /// <summary>
        /// Holds the one shared lookup task; it is created on the first BeginGetUserInfo call and
        /// reused afterwards, so the directory and registry queries are started once per process.
        /// </summary>
        private static Task<UserInfo> getUserInfoTask;

        public static void BeginGetUserInfo()
        {
          // EnsureInitialized publishes only one task into the field, so repeated or concurrent
          // calls keep returning the same task instead of starting new lookups.
          getUserInfoTask = LazyInitializer.EnsureInitialized(ref getUserInfoTask, () => Task.Run(() => GetUserInfoImpl()));
        }

        /// <summary>
        /// Cached result of GetInstance; once set it is returned without waiting on the task again.
        /// </summary>
        private static UserInfo instance;
        private string company;
        private string email;
        private UserName name;
        private string phone;
        private bool openToTalk;     
        [Child]
        [Required]
        private AreasOfInterestSet areasOfInterest = new AreasOfInterestSet();
        private string otherAreaOfInterest;

        /// <summary>
        /// The null-coalescing order makes Active Directory the preferred source; the registry is
        /// consulted only when the directory lookup returns null, which includes every failure
        /// inside it.
        /// </summary>
        private static UserInfo GetUserInfoImpl()
        {            
            return Helper.GetUserInfoFromActiveDirectory() ?? Helper.GetUserInfoFromRegistry();
        }
        
        public string Company
        {
            get { return this.company; }
            set { this.company = value; }
        }
        public string Email
        {
            get { return this.email; }
            set { this.email = value; }
        }

        [Child]
        public UserName Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string Phone
        {
            get { return this.phone; }
            set { this.phone = value; }
        }

        public bool OpenToTalk
        {
            get { return this.openToTalk; }
            set { this.openToTalk = value; }
        }

        public AreasOfInterestSet AreasOfInterest
        {
            get { return this.areasOfInterest; }
            set { this.areasOfInterest = value; }
        }

        public string OtherAreaOfInterest
        {
            get { return this.otherAreaOfInterest; }
            set { this.otherAreaOfInterest = value; }
        }

        /// <summary>
        /// Used as the empty result when the registry read throws; Name is still given a UserName
        /// so it is never null.
        /// </summary>
        private UserInfo()
        {
            this.Name = new UserName();
        }

        /// <summary>
        /// A null name is replaced with an empty UserName, keeping Name non-null for ToString and
        /// [Child] tracking.
        /// </summary>
        public UserInfo(string company, string email, UserName name, string phone = null)
        {
            this.Company = company;
            this.Email = email;
            this.Name = name ?? new UserName();
            this.Phone = phone;
        }

        private static class Helper
        {
            public static UserInfo GetUserInfoFromActiveDirectory()
            {
                try
                {
                    // Without a domain name there is no directory to search, so the method goes
                    // straight to returning null.
                    if (!String.IsNullOrEmpty(Environment.UserDomainName))
                    {                        
                        DirectorySearcher search = new DirectorySearcher();
                        // The user name is escaped before being placed in the filter so characters
                        // such as '*' or ')' are matched literally instead of changing the query.
                        search.Filter = String.Format("(samaccountname={0})", EscapeLdapFilterValue(Environment.UserName));

                        using (search)
                        {

                            // Only these five attributes are requested, which keeps the returned
                            // result small; any attribute not listed here would come back absent
                            // and GetValue would yield null for it.
                            search.PropertiesToLoad.Add("givenname");
                            search.PropertiesToLoad.Add("sn");
                            search.PropertiesToLoad.Add("company");
                            search.PropertiesToLoad.Add("mail");
                            search.PropertiesToLoad.Add("telephonenumber");

                            SearchResult result = search.FindOne();
                            if (result != null)
                            {
                                var firstName = GetValue(result.Properties["givenname"]);
                                var familyName = GetValue(result.Properties["sn"]);
                                var email = GetValue(result.Properties["mail"]);
                                // When the directory entry has no company, the Office registry
                                // value is used instead, so the result can mix both sources.
                                var company = GetValue(result.Properties["company"]) ??
                                              (Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Common\\UserInfo", "Company", null) as string);
                                var phone = GetValue(result.Properties["telephonenumber"]);

                                return new UserInfo(company, email, new UserName(firstName, familyName), phone);
                            }
                        }
                    }
                }
                catch
                {
                }

                // Reached when there is no domain, no matching entry, or any exception was thrown,
                // signalling the caller to try the registry.
                return null;
            }

            /// <summary>
            /// Replaces the LDAP filter special characters with a backslash and two hex digits,
            /// e.g. "a*b" becomes "a\2ab"; all other characters pass through unchanged.
            /// </summary>
            private static string EscapeLdapFilterValue(string value)
            {
                if (value == null)
                    return null;

                StringBuilder builder = new StringBuilder();
                foreach (char c in value)
                {
                    switch (c)
                    {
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

            /// <summary>
            /// Returns the value only when the attribute holds exactly one entry; missing or
            /// multi-valued attributes, and non-string values, all give null.
            /// </summary>
            private static string GetValue(ResultPropertyValueCollection property)
            {
                if (property.Count == 1)
                    return property[0] as string;
                else
                    return null;
            }


            /// <summary>
            /// Never returns null: success yields an object built from registry values, which may
            /// themselves be null, and any exception yields an empty UserInfo.
            /// </summary>
            public static UserInfo GetUserInfoFromRegistry()
            {
                try
                {
                    string fullName = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Common\\UserInfo", "UserName", null) as string;
                    string company = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Common\\UserInfo", "Company", null) as string;
                    string email = GetEmailAddressFromRegistry();

                    // The Office user name is one free-form string, so it is split here into the
                    // two UserName parts.
                    UserName name = NameParser.SplitFullName(fullName);

                    return new UserInfo(company, email, name);
                }
                catch
                {
                    return new UserInfo();
                }
            }

            private static class NameParser
            {
                /// <summary>
                /// Compared case-insensitively after dots are removed, so "jr." and "PhD" both
                /// match.
                /// </summary>
                static readonly string[] suffixes = { "I", "II", "III", "IV", "V", "Senior", "Junior", "Jr", "Sr",
                                               "PhD", "APR", "RPh", "PE", "MD", "MA", "DMD", "CME" };

                /// <summary>
                /// Lower-case particles that start a multi-word family name, such as "van" in "Anna
                /// van Dyke".
                /// </summary>
                static readonly string[] vonWords = { "vere", "von", "van", "de", "del", "della", "di", "da",
                                              "pietro", "vanden", "du", "st.", "st", "la", "ter" };

                /// <summary>
                /// Example "Dr. John Q. Public Jr.": the salutation and suffix narrow the range to
                /// John, Q. and Public; John goes to fName, Q. is an initial not at the start, and
                /// the final word Public becomes the second part, giving ("John", "Public").
                /// </summary>
                public static UserName SplitFullName( string full_name)
                {
                    if (full_name == null)
                        return new UserName();

                    string fullName = full_name.Trim();
                    // Words beginning with '(' are dropped, so a name like "Jane Doe (Sales)" is
                    // parsed as "Jane Doe".
                    var names = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(word => word[0] != '(').ToList();
                    if (names.Count == 0)
                        return new UserName();

                    int length = names.Count;
                    string salutation = IsSalutation(names[0]);
                    string suffix = IsSuffix(names[names.Count - 1]);

                    string fName = "";
                    string mName = "";
                    string lName = "";

                    // start and end exclude a leading salutation and a trailing suffix so those
                    // words never become part of the name.
                    int start = salutation != null ? 1 : 0;
                    int end = suffix != null ? length - 1 : length;
                    int position;

                    // Stops one word before end so at least the last remaining word is left for
                    // the second part.
                    for (position = start; position < end - 1; position++)
                    {
                        string name = names[position];

                        // A particle at the first position is treated as an ordinary given name;
                        // anywhere later it ends the first-name scan so it and every following
                        // word form the second part, e.g. "Anna van Dyke" gives ("Anna", "Van
                        // Dyke").
                        if (IsCompoundLname(name))
                        {
                            if (position != start)
                            {
                                break;
                            }
                        }

                        // An initial at the start joins the first name only when the next word is
                        // also an initial, e.g. "J. R. Smith" gives ("J.", "Smith").
                        if (IsInitial(name))
                        {
                            if (position == start)
                            {
                                //if the next name is an initial too then this one belongs to the first name.
                                if (IsInitial(names[position + 1]))
                                {
                                    fName = fName + " " + name.ToUpper();
                                }
                                else
                                {
                                    lName = lName + " " + name.ToUpper();
                                }
                            }
                            else
                            {
                                //it's safe to assume this is a last name or part of one
                                lName = lName + " " + name.ToUpper();
                            }
                        }
                        else
                        {
                            fName = fName + " " + FixCase(name);
                        }
                    }

                    // With two or more words in range, every word from where the scan stopped up
                    // to end is collected into mName, which is passed as the second UserName
                    // argument.
                    if ((end - start) > 1)
                    {
                        //just grab the last name and get out
                        for (; position < end; position++)
                        {
                            mName = mName + " " + FixCase(names[position]);
                        }
                    }
                    else
                    {
                        //it's just a single name
                        fName = FixCase(names[position]);
                    }

                    // Leading spaces from the concatenations above are removed here.
                    return new UserName(fName.Trim(), mName.Trim());
                }

                /// <summary>
                /// Lower-cases and strips dots before comparing, so "MR." and "mr" both return
                /// "Mr."; unknown words return null.
                /// </summary>
                static string IsSalutation(string word)
                {
                    word = word.ToLower().Replace(".", "");

                    if (word == "mr" || word == "master" || word == "mister")
                    {
                        return "Mr.";
                    }
                    else if (word == "mrs")
                    {
                        return "Mrs.";
                    }
                    else if (word == "miss" || word == "ms")
                    {
                        return "Ms.";
                    }
                    else if (word == "dr")
                    {
                        return "Dr.";
                    }
                    else if (word == "rev")
                    {
                        return "Rev.";
                    }
                    else if (word == "fr")
                    {
                        return "Fr.";
                    }

                    return null;
                }

                static string IsSuffix(string word)
                {
                    word = word.Replace(".", "");

                    return suffixes.FirstOrDefault(suffix => string.Equals(suffix, word, StringComparison.OrdinalIgnoreCase));
                }

                static bool IsCompoundLname(string word)
                {
                    word = word.ToLower();

                    return vonWords.Contains(word);
                }

                /// <summary>
                /// Counts as an initial when the word is one character, or two characters ending in
                /// a dot.
                /// </summary>
                static bool IsInitial(string word)
                {
                    //just a letter or letter with a dot
                    return ((word.Length == 1) || (word.Length == 2 && word[1] == '.'));
                }

                /// <summary>
                /// Words with both upper- and lower-case ASCII letters, such as "McDonald", are
                /// left unchanged by FixCase.
                /// </summary>
                static bool IsCamelCase(string word)
                {
                    //check to see if the string has any uppercase letters and any lower case letters
                    if (Regex.IsMatch(word, @"[A-Z]") && Regex.IsMatch(word, @"[a-z]"))
                    {
                        return true;
                    }

                    return false;
                }

                /// <summary>
                /// Applies the capitalization rule to each hyphen-separated piece and then to each
                /// dot-separated piece, e.g. "o'neil-SMITH" becomes "O'neil-Smith".
                /// </summary>
                static string FixCase(string word)
                {
                    //handle hyphenated last names
                    word = FixCase("-", word);

                    //handle initials separated by dots
                    word = FixCase(".", word);

                    return word;
                }

                static string FixCase(string seperator, string word)
                {
                    // RemoveEmptyEntries drops empty pieces, so doubled or trailing separators
                    // vanish, e.g. "st." becomes "St".
                    string[] names = word.Split(new string[] { seperator }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> tokens = new List<string>();

                    foreach (string name in names)
                    {
                        // Non-mixed-case pieces get an upper-case first character and lower-case
                        // remainder.
                        tokens.Add((IsCamelCase(name)) ? name : new string(name[0], 1).ToUpper() + name.Substring(1).ToLower());
                    }

                    return String.Join(seperator, tokens.ToArray());
                }

            }
        }

        /// <summary>
        /// Reads the mail profile configured as default and scans its subkeys for a binary value
        /// holding the address.
        /// </summary>
        private static string GetEmailAddressFromRegistry()
        {
            char[] delimeters = { ' ', '\0', '\t' };

            string defaultProfile = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles",
                                                       "DefaultProfile", null) as string;

            RegistryKey defaultProfileKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion"
                                                                           + @"\Windows Messaging Subsystem\Profiles\"
                                                                           + defaultProfile);

            //To get the email address that maps to the Outlook account, the profile's subkeys are enumerated. The method
            //will then return the first email address it finds and return it as a string.
            if (defaultProfile != null)
            {
                foreach (var subKeyName in defaultProfileKey.GetSubKeyNames())
                {
                    // The value is read as raw bytes; subkeys without it are skipped.
                    var binaryEmail = (Byte[]) defaultProfileKey.OpenSubKey(subKeyName).GetValue("001f6607");

                    if (binaryEmail != null)
                    {
                        // The bytes are decoded as UTF-16 and surrounding spaces, NUL characters
                        // and tabs are trimmed.
                        return Encoding.Unicode.GetString(binaryEmail).Trim(delimeters);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// First call starts the background lookup and blocks for at most one second; if the task
        /// has not finished, a synchronous registry read is used instead, so the first call returns
        /// in roughly a second plus the registry time at most.
        /// </summary>
        public static UserInfo GetInstance()
        {
            if (instance == null)
            {                
                BeginGetUserInfo();
                // IsCompleted is checked first so a finished task is used without calling Wait.
                if (getUserInfoTask.IsCompleted || getUserInfoTask.Wait(1000))
                    instance = getUserInfoTask.Result;
                else
                    instance = Helper.GetUserInfoFromRegistry();
            }

            return instance;
        }

        public override string ToString()
        {
            // Doubled braces produce literal braces around the name, e.g. "Name={...}, Company=X,
            // Email=Y".
            return String.Format("Name={{{0}}}, Company={1}, Email={2}", this.Name, this.Company, this.Email);
        }
    }
}
