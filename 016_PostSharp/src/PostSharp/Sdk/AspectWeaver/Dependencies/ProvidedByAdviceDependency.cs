using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{

    /// <summary>
    /// <see cref="AspectDependency"/> that specifies that an action is provided by an advice.
    /// </summary>
    public sealed class ProvidedByAdviceDependency : AspectDependency
    {
        private string adviceName;

        /// <summary>
        /// Initializes a new <see cref="ProvidedByAdviceDependency"/>.
        /// </summary>
        /// <param name="adviceName">
        /// Name of the advice.</param>
        public ProvidedByAdviceDependency( string adviceName )
            : base( AspectDependencyAction.None, null )
        {
            this.AdviceName = adviceName;
        }

        
        public override string ToString()
        {
            return string.Format( "Provided by handler \"{0}\"", this.AdviceName );
        } 
   
       

        /// <summary>
        /// Gets the name of the advice.
        /// </summary>
        public string AdviceName
        {
            get { return adviceName; }
            private set { adviceName = value; }
        }

       
    }
}
