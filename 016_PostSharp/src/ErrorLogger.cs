/*
 * Reports each exception it is given as error PS0216 at an unknown location, with the property
 * value and the exception message.
 */
using System;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;

internal class ErrorLogger : ExceptionLoggerBase
{
    protected override void ReportError( string propertyValue, Exception exception )
    {
        SdkMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Error, "PS0216", propertyValue, exception.Message );
    }
}
