using System;
using System.Reflection;
using System.Windows.Input;
using PostSharp.Aspects;

namespace PostSharp.Patterns.Xaml
{
    /// <summary>
    /// Makes a property of type <see cref="ICommand"/> return a command that runs a method of the same object: the
    /// method named as the property without its <c>Command</c> suffix (<c>CopyCommand</c> runs <c>Copy()</c>), and,
    /// when the type has one, the property or method <c>Can&lt;name&gt;</c> tells whether it can run (XAM070 for another
    /// property type, XAM071 when the method is missing).
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class CommandAttribute : LocationInterceptionAspect
    {
        public override void OnGetValue( LocationInterceptionArgs args )
        {
            args.ProceedGetValue();

            if ( args.Value == null )
            {
                args.Value = CreateCommand( args.Instance, args.Location.Name );
                args.ProceedSetValue();
            }
        }

        /// <summary>Creates the command of property <paramref name="propertyName"/> of <paramref name="instance"/>.</summary>
        public static ICommand CreateCommand( object instance, string propertyName )
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = instance.GetType();
            string name = propertyName.EndsWith( "Command", StringComparison.Ordinal ) ? propertyName.Substring( 0, propertyName.Length - "Command".Length ) : propertyName;

            MethodInfo execute = type.GetMethod( name, flags, null, Type.EmptyTypes, null ) ??
                                 throw new InvalidOperationException( string.Format( "Error in the [Command] aspect applied to property {1}: type {2} does not contain any {3} named {0}.", name, propertyName, type, "method" ) );

            PropertyInfo canExecuteProperty = type.GetProperty( "Can" + name, flags );
            MethodInfo canExecuteMethod = canExecuteProperty == null ? type.GetMethod( "Can" + name, flags, null, Type.EmptyTypes, null ) : null;

            Func<bool> canExecute = canExecuteProperty != null ? () => (bool) canExecuteProperty.GetValue( instance )
                                  : canExecuteMethod != null ? () => (bool) canExecuteMethod.Invoke( instance, null )
                                  : (Func<bool>) null;

            return new DelegateCommand( () => execute.Invoke( instance, null ), canExecute );
        }

        private sealed class DelegateCommand : ICommand
        {
            private readonly Action execute;
            private readonly Func<bool> canExecute;

            public DelegateCommand( Action execute, Func<bool> canExecute )
            {
                this.execute = execute;
                this.canExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public bool CanExecute( object parameter ) => this.canExecute?.Invoke() ?? true;

            public void Execute( object parameter ) => this.execute();
        }
    }
}
