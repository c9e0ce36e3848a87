/*
 * Supplies the diagnostic texts for the XAML aspects: one shared MessageSource pairs the name
 * "PostSharp.Patterns.Xaml" with a dispenser that turns a message number into a composite format
 * string. Callers pass the number and the arguments that fill the numbered placeholders. The
 * meaning of {0}, {1} and so on is fixed per message, not across messages, so argument order must
 * follow each text.
 */
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Xaml
{
    internal static class XamlMessageSource
    {
        /// <summary>
        /// Static readonly, so one instance is created with the type and shared by every caller.
        /// </summary>
        public static readonly MessageSource Instance = new MessageSource("PostSharp.Patterns.Xaml", new XamlMessageDispenser());

        private class XamlMessageDispenser : MessageDispenser
        {
            /// <summary>
            /// Passes "XAM" to the MessageDispenser base constructor.
            /// </summary>
            public XamlMessageDispenser() : base("XAM")
            {
            }

            protected override string GetMessage(int number)
            {
                // Numbers without a case fall to the default branch and yield null, for example
                // 56, 73, 74, 76 or anything above 81.
                switch (number)
                {
                    // In messages 50 to 59, {0} is the property, while the aspect name sits in
                    // {2}, {3} or {4} depending on the message.
                    case 50:
                        return "[{2}] cannot be applied to property {0}: the declaring type {1} does not derive from the DependencyObject class.";
                    case 51:
                        return "[DependencyProperty] cannot be applied to property {0}: the property should be non-private and non-static.";
                    case 52:
                        return "[AttachedProperty] cannot be applied to property {0}: the property should be non-private, static, and of type Attached<T>.";
                    case 53:
                        return "Error in the [{3}] aspect applied to property {0}: the validation method {1} must be accessible from type {2}.";
                    case 54:
                        return "Error in the [{3}] aspect applied to property {0}: type {4} contains more than one method named \"{1}\".";
                    case 55:
                        // Message 55 needs five arguments in this order: property, validation
                        // method, instance type, value type and aspect name.
                        return "Error in the [{4}] aspect applied to property {0}: the validation method {1} does not have a correct signature. Correct signatures are \"bool MyValidateValueHandler(DependencyProperty property, {2} instance, {3} value)\" or \"bool MyValidateValueHandler<T>(DependencyProperty property, {2} instance, T value)\" for static methods and \"bool MyValidateValueHandler(DependencyProperty property, {3} value)\" or \"bool MyValidateValueHandler<T>(DependencyProperty property, T value)\" for instance methods. The generic argument should be assignable from the property type. Parameters \"property\" and \"instance\" are optional and may be omitted.";
                    case 57:
                        return "Error in the [{3}] aspect applied to property {0}: the method is not accessible from type {2}.";
                    case 58:
                        return "Error in the [{3}] aspect applied to property {0}: the change handling method {1} does not have a correct signature. Correct signatures are: \"void MyPropertyChangedHandler(DependencyProperty property, {2} instance)\" for static methods and \"void MyPropertyChangedHandler(DependencyProperty property)\" for instance methods. Parameters \"property\" and \"instance\" are optional and may be omitted in the method signature.";
                    case 59:
                        return "Error in the [{2}] aspect applied to property {0}: {1} method \"{2}\" needs to be static.";
                    case 70:
                        return "Error in the [Command] aspect applied to property {0}: only public instance properties of type System.Windows.Input.ICommand are supported.";
                    // Messages 71, 75, 77, 78 and 79 put the member name in {0} and the property
                    // in {1}, unlike 70, 72, 80 and 81, where {0} is the property.
                    case 71:
                        return "Error in the [Command] aspect applied to property {1}: type {2} does not contain any {3} named {0}.";
                    case 72:
                        return "Error in the [Command] aspect applied to property {0}: properties CanExecuteMethod and CanExecuteProperty property cannot be both defined at the same time.";
                    case 75:
                        return "Error in the [Command] aspect applied to property {1}: type {2} contains more than one method named \"{0}\" or \"{3}\".";
                    case 77:
                        return "Error in the [Command] aspect applied to property {1}: the signature of method {0} is incorrect. Valid signatures for the Execute method are \"void MyExecute()\" or  \"void MyExecute(ParamType)\".";
                    case 78:
                        return "Error in the [Command] aspect applied to property {1}: the signature of method {0} is incorrect. Valid signatures for the CanExecute method are \"are bool MyCanExecute()\" and \"bool MyCanExecute(ParamType)\".";
                    case 79:
                        // If the text goes through composite formatting, the doubled braces come
                        // out as single braces, giving "bool MyCanExecute { get; }".
                        return "Error in the [Command] aspect applied to property {1}: the signature of property {0} is incorrect. The property has to be protected or public with signature \"bool MyCanExecute {{ get; }}\" or \"bool MyCanExecute {{ get; set; }}\".";
                    case 80:
                        return "Error in the [Command] aspect applied to property {0}: manually-implemented properties need to have both getter and setter declared.";
                    case 81:
                        return "Error in the [Command] aspect applied to property {0}: type {1} does not contain any method named {2} or {3}.";
                    // Returning null instead of throwing leaves the handling of unknown numbers to
                    // the caller.
                    default:
                        return null;
                }
            }
        }
    }
}
