/*
 * A wizard page offering three ways to register a license; each button hands the wizard controller
 * to the shared registration process, which branches to the matching flow. The key and
 * license-server handlers catch any exception and pass it, with a descriptor of the handler
 * method, to an exception handler object. The FlowBehavior that handler chooses decides whether
 * the error is swallowed or rethrown. The static constructor runs the Initialize step on these
 * handler objects before the page is first used.
 */
using PostSharp.Aspects;
using PostSharp.ImplementationDetails.AspectBindings2;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Wizard;
using System;
using System.Windows;

namespace PostSharp.Settings.Licensing
{
    internal partial class RegisterLicenseActionPage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        private void RegisterLicenseKeyButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.process.BranchToRegisterLicenseKey(this.Controller);
            }
            catch (Exception exception)
            {
                // The handler may set FlowBehavior and replace Exception on these args, and the
                // switch below reads both.
                MethodExecutionArgs args = new MethodExecutionArgs(null, null);
                args.Method = RegisterLicenseActionPageAspects.RegisterLicenseKeyClickHandler;
                args.Exception = exception;
                RegisterLicenseActionPageAspects.RegisterLicenseKeyExceptionHandler.OnException(args);
                switch (args.FlowBehavior)
                {
                    case FlowBehavior.Continue:
                    case FlowBehavior.Return:
                        // Continue and Return both swallow the exception, so the click ends
                        // normally.
                        args.Exception = null;
                        break;
                    case FlowBehavior.ThrowException:
                        // Throws whatever exception the handler left in args, which may differ
                        // from the one caught.
                        throw args.Exception;
                    default:
                        // Any other behavior rethrows the original exception with its stack trace
                        // intact.
                        throw;
                }
            }
        }

        private void SubscribeToLicenseServerButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.process.BranchToRegisterLicenseServer(this.Controller);
            }
            catch (Exception exception)
            {
                MethodExecutionArgs args = new MethodExecutionArgs(null, null);
                args.Method = RegisterLicenseActionPageAspects.SubscribeToLicenseServerClickHandler;
                args.Exception = exception;
                RegisterLicenseActionPageAspects.SubscribeToLicenseServerExceptionHandler.OnException(args);
                switch (args.FlowBehavior)
                {
                    case FlowBehavior.Continue:
                    case FlowBehavior.Return:
                        args.Exception = null;
                        break;
                    case FlowBehavior.ThrowException:
                        throw args.Exception;
                    default:
                        throw;
                }
            }
        }

        /// <summary>
        /// There is no catch here, so exceptions from the express branch reach the caller
        /// unchanged.
        /// </summary>
        private void RegisterExpressButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.process.BranchToRegisterExpress(this.Controller);
        }

        static RegisterLicenseActionPage()
        {
            RegisterLicenseActionPageAspects.Initialize();
        }
    }
}
