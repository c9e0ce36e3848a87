/*
 * Describes a dependency as a name compared ignoring case, a minimum version, an optional public
 * key token and an optional upper bound, with ready-made instances for the PostSharp packages. The
 * Matches overloads test a NuGet package, a package reference, a project assembly reference or
 * another spec against the name and lower bound. Only the assembly-reference overload also checks
 * the token. ToNugetPackageVersionSpec turns the same data into a NuGet version range string.
 * Instances are immutable, so WithMaxVersion yields a new spec instead of changing this one.
 */
using System;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.NuGet
{
    [PostSharp.Patterns.Threading.Immutable]
    public class DependencySpec : IImmutable
    {
        /// <summary>
        /// Carries a public key token, so when matched against a project assembly reference the
        /// token must agree as well as the name and version.
        /// </summary>
        public static readonly DependencySpec PostSharpLibrary = new DependencySpec(
            "PostSharp", new Version(3, 0), "b13fd38b8f9c99d7");

        public static readonly DependencySpec NewPostSharpPackage = new DependencySpec(
            "PostSharp", new Version(3, 0)); 

        public static readonly DependencySpec ExistingPostSharpPackage = new DependencySpec(
            "PostSharp", new Version(3, 0));         

        /// <summary>
        /// The lower bound is 1.0 and the token is set, so any assembly reference with this name
        /// and token at version 1.0 or later matches.
        /// </summary>
        public static readonly DependencySpec PostSharpAnyVersion = new DependencySpec(
                "PostSharp", new Version(1, 0), "b13fd38b8f9c99d7");

        public static readonly DependencySpec NewDiagnosticsPatternsPackage = new DependencySpec(
            "PostSharp.Patterns.Diagnostics", new Version(3, 0));
        
        public static readonly DependencySpec ExistingDiagnosticsPatternsPackage = new DependencySpec(
            "PostSharp.Patterns.Diagnostics", new Version(3, 0));

        public static readonly DependencySpec ModelPatternsPackage = new DependencySpec
            ("PostSharp.Patterns.Model", new Version(3, 2));

        public static readonly DependencySpec ThreadingPatternsPackage = new DependencySpec
            ("PostSharp.Patterns.Threading", new Version(3, 2));

        public static readonly DependencySpec Log4NetPackage = new DependencySpec(
            "PostSharp.Patterns.Diagnostics.Log4Net", new Version(3, 0));

        public static readonly DependencySpec NLogPackage = new DependencySpec(
            "PostSharp.Patterns.Diagnostics.NLog", new Version(3, 0));

        public static readonly DependencySpec EnterpriseLibraryPackage = new DependencySpec(
            "PostSharp.Patterns.Diagnostics.EnterpriseLibrary", new Version(3, 0));

        /// <summary>
        /// Protected, so instances come from this class or from subclasses such as PackageSpec. By
        /// default there is no token and no upper bound, and an upper bound is exclusive unless
        /// maxVersionIncluded is true.
        /// </summary>
        protected DependencySpec( string name, Version minVersion, string publicKeyToken = null, Version maxVersion = null, bool maxVersionIncluded = false )
        {
            this.Name = name;
            this.MinVersion = minVersion;
            this.PublicKeyToken = publicKeyToken;
            this.MaxVersion = maxVersion;
            this.MaxVersionIncluded = maxVersionIncluded;
        }

        /// <summary>
        /// Copies the name, lower bound and token into a new spec with the given upper bound. The
        /// result is a plain DependencySpec even when called on a subclass, and the bound is read
        /// by ToNugetPackageVersionSpec, not by the Matches overloads.
        /// </summary>
        public DependencySpec WithMaxVersion(Version maxVersion, bool including = false)
        {
            return new DependencySpec(this.Name, this.MinVersion, this.PublicKeyToken, maxVersion, including);

        }

        public string Name { get; private set; }

        public string PublicKeyToken { get; private set; }

        /// <summary>
        /// Marked as a reference so the Version object is not treated as a child owned by this
        /// immutable instance.
        /// </summary>
        [PostSharp.Patterns.Model.Reference]
        public Version MinVersion { get; private set; }

        [PostSharp.Patterns.Model.Reference]
        public Version MaxVersion { get; private set; }

        public bool MaxVersionIncluded { get; private set; }

        /// <summary>
        /// Accepts a package whose id equals Name ignoring case and whose version is not below
        /// MinVersion; a null MinVersion accepts any version.
        /// </summary>
        internal bool Matches( Bridge.IPackage package )
        {
            if (!string.Equals(package.Id, this.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if ( this.MinVersion != null && package.Version.Version < this.MinVersion)
                return false;

            return true;
        }

        /// <summary>
        /// Applies the same test as the package overload to the id and version of a package
        /// reference.
        /// </summary>
        internal bool Matches( Bridge.PackageReference package )
        {
            string packageId = package.Id;

            Version packageVersion = package.Version.Version;

            if (!string.Equals(packageId, this.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if (this.MinVersion != null && packageVersion < this.MinVersion)
                return false;

            return true;
        }

        internal bool Matches( VSLangProj.Reference reference )
        {
            if ( !string.Equals( reference.Name, this.Name, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            // A token on this spec must equal the reference's token ignoring case; when the spec
            // has no token, any token passes.
            if ( this.PublicKeyToken != null && !string.Equals( this.PublicKeyToken, reference.PublicKeyToken, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            Version referenceVersion = new Version( reference.MajorVersion, reference.MinorVersion, reference.BuildNumber, reference.RevisionNumber );
            if ( this.MinVersion != null && referenceVersion < this.MinVersion )
                return false;

            return true;
        }

        /// <summary>
        /// Produces a readable form such as PostSharp, MinVersion=3.0; the upper bound is not
        /// included.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder stringBAuilder = new System.Text.StringBuilder();
            stringBAuilder.Append( this.Name );
            if ( this.PublicKeyToken != null )
                stringBAuilder.AppendFormat( ", PublicKeyToken={0}", this.PublicKeyToken );
            if ( this.MinVersion != null )
                stringBAuilder.AppendFormat( ", MinVersion={0}", this.MinVersion );
            return stringBAuilder.ToString();
        }

        /// <summary>
        /// Creates a NuGet version specification. See https://www.nuget.org/packages/NuGet.Versioning/ for the
        /// NuGet version specification language.
        /// </summary>
        public string ToNugetPackageVersionSpec( bool includePreRelease )
        {
            // The lower bound is always inclusive and is built from major, minor and, when
            // defined, build; revision is never written. For MinVersion 3.0 with no upper bound,
            // the result is [3.0, ) when includePreRelease is false and [3.0-*, ) when it is true.
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append( '[' );
            if ( this.MinVersion != null )
            {
                stringBuilder.AppendFormat( "{0}.{1}", this.MinVersion.Major, this.MinVersion.Minor );
                // Version(3, 0) leaves Build at -1, so the third part is left out for two-part
                // versions.
                if ( this.MinVersion.Build >= 0 )
                {
                    stringBuilder.Append( "." );
                    stringBuilder.Append( this.MinVersion.Build );
                }
            }
            else
            {
                // A null lower bound falls back to 1.0.0.
                stringBuilder.Append( "1.0.0" );
            }

            if ( includePreRelease )
            {
                stringBuilder.Append( "-*" );
            }
            stringBuilder.Append( ", " );
            // With an upper bound of 4.0 set through WithMaxVersion, the range ends in 4.0) or,
            // when MaxVersionIncluded is true, in 4.0].
            if ( this.MaxVersion != null )
            {
                stringBuilder.AppendFormat( "{0}.{1}", this.MaxVersion.Major, this.MaxVersion.Minor );
                if ( this.MaxVersion.Build >= 0 )
                {
                    stringBuilder.Append( '.' );
                    stringBuilder.Append( this.MaxVersion.Build );
                }
                if ( this.MaxVersionIncluded )
                    stringBuilder.Append( ']' );
                else
                    stringBuilder.Append( ')' );
            }
            else
            {
                // With no upper bound the range is left open, as in [3.0, ).
                stringBuilder.Append( ")" );
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Compares the names ignoring case. The lower bounds are compared only when both are set,
        /// and referenceSpec fails only if its minimum is below this one's, so a 3.2 spec matches a
        /// 3.0 requirement but a 3.0 spec does not match a 3.2 requirement.
        /// </summary>
        internal bool Matches( DependencySpec referenceSpec )
        {
            if ( !string.Equals( referenceSpec.Name, this.Name, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            if ( this.MinVersion != null && referenceSpec.MinVersion != null && referenceSpec.MinVersion < this.MinVersion )
                return false;

            return true;
        }
    }
}
