using System;
using System.Collections;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.XPath;
using PostSharp.Collections;
using PostSharp.CommandLine;
using PostSharp.Extensibility.Utilities;
using PostSharp.Platform;
using PostSharp.Serialization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using System.Xml.Serialization;
#if NET45
using Microsoft.CSharp.RuntimeBinder;
#endif

namespace PostSharp.Sdk.User
{
	internal class ExceptionPackagerExceptionAdapter : IExceptionAdapter
	{
		#region IExceptionAdapter Members

		public string GetTypeFullName(Exception ex)
		{
			return ex.GetType().FullName;
		}

		public string GetStackTrace(Exception ex)
		{
			return ex.StackTrace;
		}

		public void WriteException(XmlWriter writer, Exception e)
		{
			ExceptionXmlFormatter.WriteException(writer, e);
		}

		#endregion
	}

	internal static class ExceptionXmlFormatter
	{
		public static void WriteException(XmlWriter writer, Exception e)
		{
			writer.WriteElementString("Type", ExceptionSensitiveDataHelper.RemoveSensitiveData(e.GetType().FullName));
			writer.WriteElementString("Message", ExceptionSensitiveDataHelper.RemoveSensitiveData(e.Message));
			writer.WriteElementString("Source", ExceptionSensitiveDataHelper.RemoveSensitiveData(e.Source));

			if (e.Data != null)
			{
				writer.WriteStartElement("Data");
				foreach (DictionaryEntry entry in e.Data)
				{
					writer.WriteStartElement("Item");

					if (entry.Key != null)
					{
						writer.WriteElementString("Key", ExceptionSensitiveDataHelper.RemoveSensitiveData(entry.Key.ToString()));
					}
					if (entry.Value != null)
					{
						if (entry.Value is Array)
						{
							writer.WriteStartElement("Array");
							var array = (Array)entry.Value;
							for (int i = 0; i < array.Length; i++)
							{
								var item = array.GetValue(i);
								if (item is Exception)
								{
									writer.WriteStartElement("Item");
									WriteException(writer, (Exception)item);
									writer.WriteEndElement();
								}
								else
								{
									writer.WriteElementString("Item", ExceptionSensitiveDataHelper.RemoveSensitiveData(item.ToString()));
								}
							}
							writer.WriteEndElement();
						}
						else if (entry.Value is Exception)
						{
							writer.WriteStartElement("Value");
							WriteException(writer, (Exception)entry.Value);
							writer.WriteEndElement();
						}
						else
						{
							writer.WriteElementString("Value", ExceptionSensitiveDataHelper.RemoveSensitiveData(entry.Value.ToString()));
						}
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteElementString("StackTrace", Environment.NewLine + ExceptionSensitiveDataHelper.RemoveSensitiveData(e.StackTrace) + Environment.NewLine);

			if (e.InnerException != null)
			{
				writer.WriteStartElement("InnerException");
				WriteException(writer, e.InnerException);
				writer.WriteEndElement();
			}

			AggregateException aggregateException = e as AggregateException;
			if (aggregateException != null)
			{
				writer.WriteStartElement("InnerExceptions");
				if (aggregateException.InnerExceptions != null)
				{
					foreach (Exception innerException in aggregateException.InnerExceptions)
					{
						if (innerException != null)
						{
							writer.WriteStartElement("Exception");
							WriteException(writer, innerException);
							writer.WriteEndElement();
						}
					}
				}
				writer.WriteEndElement();
			}
		}
	}
}
