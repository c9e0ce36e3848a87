/*
 * Gives the PostSharp30 MSBuild task its .NET Core build settings as task properties that MSBuild
 * sets from the project. Each property reads and writes the setting of the same meaning on the
 * task's buildClient field, so the task itself stores none of these values. The three item-array
 * properties can only be written in practice: their getters return null, and their setters turn
 * MSBuild's ITaskItem arrays into the client's Item arrays through ToItems.
 */
using System.Linq;
using Microsoft.Build.Framework;

namespace PostSharp.MSBuild
{
    // The settings that the newest BuildClient (024) reads for its .NET Core route and that 032's task does not
    // forward; the targets file passes them. The rest of the task is in 032's PostSharp30.cs.
    public sealed partial class PostSharp30
    {
        /// <summary>
        /// The client stores this value as the string ToolsFrameworkString, so a differently named
        /// member carries it, passed on unchanged.
        /// </summary>
        public string ToolsFramework
        {
            get { return this.buildClient.ToolsFrameworkString; }
            set { this.buildClient.ToolsFrameworkString = value; }
        }

        public string TargetFramework
        {
            get { return this.buildClient.TargetFramework; }
            set { this.buildClient.TargetFramework = value; }
        }

        public string IntermediateDirectory
        {
            get { return this.buildClient.IntermediateDirectory; }
            set { this.buildClient.IntermediateDirectory = value; }
        }

        public string CacheDirectory
        {
            get { return this.buildClient.CacheDirectory; }
            set { this.buildClient.CacheDirectory = value; }
        }

        public string DependencyDirectory
        {
            get { return this.buildClient.DependencyDirectory; }
            set { this.buildClient.DependencyDirectory = value; }
        }

        public string ProjectAssetsFile
        {
            get { return this.buildClient.ProjectAssetsFile; }
            set { this.buildClient.ProjectAssetsFile = value; }
        }

        public bool NoProjectAssetsFile
        {
            get { return this.buildClient.NoProjectAssetsFile; }
            set { this.buildClient.NoProjectAssetsFile = value; }
        }

        public bool DependencyRestoreDisabled
        {
            get { return this.buildClient.DependencyRestoreDisabled; }
            set { this.buildClient.DependencyRestoreDisabled = value; }
        }

        public bool ReadyToRunDisabled
        {
            get { return this.buildClient.ReadyToRunDisabled; }
            set { this.buildClient.ReadyToRunDisabled = value; }
        }

        public bool UseLinksIfPossible
        {
            get { return this.buildClient.UseLinksIfPossible; }
            set { this.buildClient.UseLinksIfPossible = value; }
        }

        public bool UnsupportedSdkWarningDisabled
        {
            get { return this.buildClient.UnsupportedSdkWarningDisabled; }
            set { this.buildClient.UnsupportedSdkWarningDisabled = value; }
        }

        public string NetCoreRoot
        {
            get { return this.buildClient.NetCoreRoot; }
            set { this.buildClient.NetCoreRoot = value; }
        }

        public string NetCoreSdkVersion
        {
            get { return this.buildClient.NetCoreSdkVersion; }
            set { this.buildClient.NetCoreSdkVersion = value; }
        }

        public string NetCoreSdkDirectory
        {
            get { return this.buildClient.NetCoreSdkDirectory; }
            set { this.buildClient.NetCoreSdkDirectory = value; }
        }

        public string NetCoreSdkRuntimeIdentifier
        {
            get { return this.buildClient.NetCoreSdkRuntimeIdentifier; }
            set { this.buildClient.NetCoreSdkRuntimeIdentifier = value; }
        }

        /// <summary>
        /// The getter always returns null, even after a set, because the converted Item array
        /// exists only on buildClient.
        /// </summary>
        public ITaskItem[] KnownFrameworkReferences
        {
            get { return null; }
            set { this.buildClient.KnownFrameworkReferences = ToItems( value ); }
        }

        public ITaskItem[] FrameworkReferences
        {
            get { return null; }
            set { this.buildClient.FrameworkReferences = ToItems( value ); }
        }

        /// <summary>
        /// Goes to the client's ProjectReferences, so the task's References items land under a
        /// different name there.
        /// </summary>
        public ITaskItem[] References
        {
            get { return null; }
            set { this.buildClient.ProjectReferences = ToItems( value ); }
        }

        /// <summary>
        /// A null array gives null through the ?. operator, not an empty array. Otherwise the
        /// result has one Item per input, in the same order.
        /// </summary>
        private static Item[] ToItems( ITaskItem[] items )
        {
            return items?.Select(
                    taskItem =>
                    {
                        // For example, an ITaskItem with ItemSpec "A" and metadata Version="1.0"
                        // becomes Item("A") whose Metadata["Version"] is "1.0".
                        var item = new Item( taskItem.ItemSpec );

                        // Copies each name the item lists with the string value GetMetadata
                        // returns. The indexer assignment keeps the last value if a name repeats.
                        foreach ( string name in taskItem.MetadataNames )
                        {
                            item.Metadata[name] = taskItem.GetMetadata( name );
                        }

                        return item;
                    } )
                .ToArray();
        }
    }
}
