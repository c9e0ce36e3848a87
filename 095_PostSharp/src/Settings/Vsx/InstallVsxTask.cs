/*
 * Installs one Visual Studio extension package as a progress task: Execute gets a .vsix file, then
 * runs the configured installer on it in quiet mode. A package with a local file name uses that
 * file, or downloads it by that name from a PostSharp link if the file is absent. Any other
 * package is looked up through the Visual Studio Gallery SOAP search service, and the returned
 * download URL is fetched. Status text goes to the observer at each stage, including KB progress
 * while downloading. Failures are turned into UserException messages that tell the user how to
 * install manually.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PostSharp.Settings.Properties;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Sdk;
using System.Runtime.CompilerServices;
using PostSharp.Aspects;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;

namespace PostSharp.Settings.Vsx
{
    [NotifyPropertyChanged]
    [Immutable]
    sealed class InstallVsxTask : IProgressTask, IHideable
    {
        /// <summary>
        /// Executable launched to install the .vsix; installerParams is put in front of the quiet
        /// switch and file path on its command line.
        /// </summary>
        private readonly string installerPath;
        private readonly string installerParams;

        /// <summary>
        /// Marks the package as a referenced object rather than an owned child of this immutable
        /// task.
        /// </summary>
        [Reference]
        private readonly VsxPackage package;

        /// <summary>
        /// Caption is fixed here from the package name, e.g. "Install Foo" for a package named Foo.
        /// </summary>
        public InstallVsxTask(VsxPackage package, bool isHidden, string installerPath, string installerParams)
        {
            this.package = package;
            this.Caption = string.Format("Install {0}", package.Name);
            this.IsHidden = isHidden;
            this.installerPath = installerPath;
            this.installerParams = installerParams;
        }

        public bool IsHidden { get; }


        public string Caption { get; }


        /// <summary>
        /// Always false, so observers never treat this task as long running.
        /// </summary>
        public bool IsLongRunning
        {
            get { return false; }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            string vsixPath = null;

            // A non-empty local name selects the local-or-PostSharp route; otherwise the Gallery
            // route is used.
            if (!string.IsNullOrEmpty(this.package.LocalVsixFileName))
            {
                vsixPath = this.package.GetLocalVsixFileName();

                // The package has a local name set but could not resolve it to a path, which is
                // reported as a programming error rather than a user error.
                if (string.IsNullOrEmpty(vsixPath))
                {
                    throw new InvalidOperationException(string.Format("No localVsixFileName for package {0} found.", this.package.Name));
                }

                if (!File.Exists(vsixPath))
                {
                    vsixPath = await this.DownloadFromPostSharp(observer, cancellationToken);
                }
            }
            else
            {
                vsixPath = await this.DownloadFromVisualStudioGallery(observer, cancellationToken);
            }

            // Both download routes end up here, so a path that is empty or whose file is missing
            // still stops before the installer is launched.
            if (string.IsNullOrEmpty(vsixPath) || !File.Exists(vsixPath))
            {
                throw new UserException(string.Format("Package {0} not found.", this.package.Name));
            }

            observer.SetStatusText(string.Format("Installing {0}", package.Name));
            // AllUsers decides whether the installer runs elevated.
            await this.ExecuteVsix(vsixPath, this.package.AllUsers, cancellationToken);
        }

        private async Task<string> DownloadFromPostSharp(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            observer.SetStatusText("Downloading " + this.package.Name);

            try
            {
                var version = string.IsNullOrEmpty("preview") ? "6.1.12.0" : "6.1.12.0-preview";
                // Links.VsixDownload receives the local file name as {0} and the version as {1}.
                var url = string.Format(Links.VsixDownload, this.package.LocalVsixFileName, version);
                return await this.DownloadFile(new Uri(url), this.package.Name, observer, cancellationToken);
            }
            catch (Exception ex)
            {
                TraceUtility.TraceError(ex.ToString());
                throw new UserException("Error when downloading PostSharp Tools for Visual Studio. Please download the full installation package manually and execute it: " + WebBrowser.FullInstallerDownloadUrl);
            }
        }

        private async Task<string> DownloadFromVisualStudioGallery(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            observer.SetStatusText(string.Format("Searching '{0}' in Visual Studio Gallery", this.package.Name));

            try
            {
                // This lookup runs synchronously and throws UserException itself when the
                // extension is not listed, which the catch below replaces with the generic Gallery
                // message.
                var url = this.GetDownloadUrl(this.package.SearchTerm, this.package.Id, this.package.RequiredVsSkuVersion);

                observer.SetStatusText(string.Format("Downloading '{0}' from Visual Studio Gallery", this.package.Name));
                return await this.DownloadFile(url, this.package.Name, observer, cancellationToken);
            }
            catch (Exception e)
            {
                TraceUtility.TraceError(e.ToString());
                throw new UserException(
                    string.Format(
                        "Cannot download the Visual Studio Extension '{0}'. Please, download and install it manually from http://visualstudiogallery.msdn.microsoft.com/, then execute the installer again.",
                        this.package.Name));
            }
        }


        private async Task ExecuteVsix(string vsixPath, bool elevated, CancellationToken cancellationToken)
        {
            // For example, installerParams "/a" and path C:\t\x.vsix give: /a /q "C:\t\x.vsix".
            var argument = this.installerParams + " /q \"" + vsixPath + "\"";
            var processStartInfo = new ProcessStartInfo(this.installerPath, argument);
            if (elevated)
            {
                // The runas verb asks Windows for elevation, and it only takes effect when the
                // process is started through the shell.
                processStartInfo.Verb = "runas";
                processStartInfo.UseShellExecute = true;
            }

            try
            {
                TraceUtility.TraceInformation("Starting: " + this.installerPath + " " + argument);
                var process = Process.Start(processStartInfo);
                await process.WaitForExitAsync(cancellationToken);

                // Exit codes 0 and 1001 count as success and any other code is turned into a
                // message by VsixInstallerExitCodes.
                if (process == null)
                {
                    throw new UserException("Could not start VsixInstaller.exe");
                }
                else if (process.ExitCode != 0 && process.ExitCode != 1001)
                {
                    throw new UserException(VsixInstallerExitCodes.GetMessage(process.ExitCode, this.package));
                }
                else
                {
                    // On success the current time is stored as the extension detection time in
                    // user settings.
                    UserSettings.VsxDetectedTime = UserSettings.GetCurrentDateTime();
                }
            }
            catch (UserException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new UserException("Could not start VsixInstaller.exe: " + e.Message, e);
            }
        }

        private async Task<string> DownloadFile(Uri url, string fileDisplayName, IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // The last segment of the URL path becomes the file name suffix, e.g. /files/Foo.vsix
            // gives Foo.vsix.
            var targetFileName = Path.GetFileName(url.AbsolutePath.Replace('/', '\\'));
            var targetDirectory = Path.Combine(Path.GetTempPath(), "PostSharp", "Install");
            var localPath = Path.Combine(targetDirectory, Path.GetTempFileName() + targetFileName);

            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            // Progress is shown in whole KB by integer division, e.g. 5000 of 20000 bytes shows "4
            // of 19 KB".
            DownloadProgressChangedEventHandler eventHandler = (sender, args) => observer.SetStatusText(
                string.Format("Downloading {0} ({1} of {2} KB)", fileDisplayName, args.BytesReceived / 1024,
                              args.TotalBytesToReceive / 1024));
            using (var webClient = new WebClient())
            {
                webClient.DownloadProgressChanged += eventHandler;

                // The registration cancels the WebClient request when the token fires and is
                // removed when the block ends, so a later cancel does not touch the disposed
                // client.
                using (cancellationToken.Register(() => webClient.CancelAsync()))
                {
                    await webClient.DownloadFileTaskAsync(url, localPath);
                }
            }

            // Raises OperationCanceledException if the token was signalled, so a cancelled run
            // never returns a path.
            cancellationToken.ThrowIfCancellationRequested();

            return localPath;
        }

        /// <summary>
        /// Sends a SOAP search to the Gallery service and returns the DownloadUrl metadata of the
        /// release whose VsixId metadata equals vsixId.
        /// </summary>
        private Uri GetDownloadUrl(string searchString, string vsixId, Version requiredVsVersion)
        {
            var request =
                (HttpWebRequest)
                WebRequest.Create("https://visualstudiogallery.msdn.microsoft.com/services/Release4.svc");
            request.Method = "POST";
            request.ContentType = "application/soap+xml; charset=utf-8";

            string requestContent;
            // The request body is an embedded XML template with format slots.
            using (var stream = this.GetType().Assembly.GetManifestResourceStream("PostSharp.Settings.Resources.VSGallerySearchRequest.xml"))
            {
                using (TextReader reader = new StreamReader(stream))
                {
                    requestContent = reader.ReadToEnd();
                }
            }

            // The template receives the search text as {0} and the Visual Studio version as {1}
            // and {2}, e.g. version 14.0 fills 14 and 0.
            requestContent = String.Format(
                requestContent,
                searchString,
                requiredVsVersion.Major,
                requiredVsVersion.Minor);

            using (var stream = request.GetRequestStream())
            {
                using (TextWriter writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    writer.Write(requestContent);
                }
            }

            var webResponse = request.GetResponse();
            var xmlDocument = new XmlDocument();
            // With no resolver, loading the response does not fetch external resources that it
            // references.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(webResponse.GetResponseStream());
            var namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            namespaceManager.AddNamespace("s", "http://www.w3.org/2003/05/soap-envelope");
            namespaceManager.AddNamespace("t", "http://tempuri.org/");
            namespaceManager.AddNamespace("b", "http://schemas.datacontract.org/2004/07/VsGallery.WebServices");
            namespaceManager.AddNamespace("c", "http://schemas.datacontract.org/2004/07/Galleries.Domain.Model");
            namespaceManager.AddNamespace("d", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
            namespaceManager.AddNamespace("z", "http://schemas.microsoft.com/2003/10/Serialization/");

            // Make the document suitable for easy SelectSimpleNode
            var metadataKeyValues = new Dictionary<string, XmlElement>();
            // The response serializes repeated keys by reference: the first occurrence carries a
            // z:Id and later ones only a z:Ref. Copying the referenced text into each z:Ref key
            // lets the XPath below match keys by their text.
            foreach (
                XmlElement keyElement in
                    xmlDocument.SelectNodes(
                        "/s:Envelope/s:Body/t:SearchResponse/t:SearchResult/b:Releases/c:Release/c:Project/c:Metadata/d:KeyValueOfstringstring/d:Key",
                        namespaceManager))
            {
                var id = keyElement.GetAttribute("Id", "http://schemas.microsoft.com/2003/10/Serialization/");
                var refValue = keyElement.GetAttribute("Ref", "http://schemas.microsoft.com/2003/10/Serialization/");

                if (!string.IsNullOrEmpty(id))
                {
                    metadataKeyValues[id] = keyElement;
                }
                else if (!string.IsNullOrEmpty(refValue))
                {
                    // A z:Ref is resolved only against keys with an Id that were met earlier in
                    // document order.
                    keyElement.InnerText = metadataKeyValues[refValue].InnerText;
                }
            }

            // Selects the text node of the DownloadUrl value inside the first release whose VsixId
            // value matches.
            var link =
                (XmlText)
                xmlDocument.SelectSingleNode(
                    "/s:Envelope/s:Body/t:SearchResponse/t:SearchResult/b:Releases/c:Release" +
                    string.Format("[c:Project/c:Metadata/d:KeyValueOfstringstring[d:Key='VsixId']/d:Value='{0}']",vsixId)+
                    "/c:Project/c:Metadata/d:KeyValueOfstringstring[d:Key='DownloadUrl']/d:Value/text()",
                    namespaceManager);

            // A null result means no release matched the id or the match had no DownloadUrl text.
            if (link == null)
            {
                throw new UserException("The extension is not listed in the Visual Studio Gallery.");
            }

            var result = new Uri(link.InnerText);
            return result;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber removed after the null check cannot
            // make the call fail.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


    }
}
