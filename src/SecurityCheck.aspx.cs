/*
 * Audits a web application by listing every file under its physical root, sending an HTTP request
 * to each file's public URL and reporting which files the server actually returns. Page_Load
 * stores the root path, the host authority and the recursive file list in page state.
 * FilesystemOutput then walks the files, skips ignored extensions, deep folders and this page, and
 * builds one HTML table row per file. GetRequestStatus turns each response or WebException into a
 * status string and updates shared counters, which AssertRequestStatus renders as styled spans and
 * ModifyData turns into the summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using Sitecore.Configuration;

namespace Lanmefen.Opensource.Snippets.SecurityCheck
{
    public class SecurityCheck : Page
    {
        /// <summary>
        /// Timeout in milliseconds for each request, applied to HttpWebRequest.Timeout; it is 500
        /// when the setting is absent.
        /// </summary>
        private int requestTimeout = Settings.GetIntSetting("SecurityCheck.RequestTimeout", 500);
        /// <summary>
        /// A file is skipped when its root-relative path has this many directory separators or
        /// more; with the default 2, only files in the root or one folder below are checked.
        /// </summary>
        private int dirLimiter = Settings.GetIntSetting("SecurityCheck.DirectoryLimiter", 2);

        /// <summary>
        /// SetIgnore fills this from ignoreList, and entries are compared with FileInfo.Extension,
        /// so they must include the leading dot, e.g. ".config".
        /// </summary>
        protected Stack<string> ignore = new Stack<string>();
        protected string ignoreList = Settings.GetSetting("SecurityCheck.IgnoreFiles");

        private string _domain;
        private string _webAppLocation;
        /// <summary>
        /// Length of the physical root path, used to cut the root prefix off each full file name.
        /// </summary>
        private int _physicalDirSize;
        
        private DirectoryInfo _dirInfo;
        private FileInfo[] _fileInfo;

        private string _mainOutput;
        private string _endMessage;
        private string _notice;

        /// <summary>
        /// _requestSuccess counts requests that ended in a non-timeout WebException, while
        /// _requestFails counts requests that got a response, i.e. files the server returns;
        /// ModifyData reports the latter as unsecured.
        /// </summary>
        private int _requestSuccess;
        private int _requestTotal;
        private int _requestFails;
        private int _requestTimeouts;
        private double _requestAccessPercent;

        public string Domain { get { return _domain; } set { _domain = value; } }
        public string WebAppLocation { get { return _webAppLocation; } set { _webAppLocation = value; } }
        public int PhysicalDirSize { get { return _physicalDirSize; } set { _physicalDirSize = value; } }
        public DirectoryInfo DirInfo { get { return _dirInfo; } set { _dirInfo = value; } }
        public FileInfo[] FileInfo { get { return _fileInfo; } set { _fileInfo = value; } }
        public string MainOutput { get { return _mainOutput; } set { _mainOutput = value; } }
        public string EndMessage { get { return _endMessage; } set { _endMessage = value; } }
        public string Notice { get { return _notice; } set { _notice = value; } }
        public int RequestTimeout { get { return requestTimeout; } }
        public int DirLimiter { get { return dirLimiter; } }
        public int RequestSuccess { get { return _requestSuccess; } set { _requestSuccess = value; } }
        public int RequestTotal { get { return _requestTotal; } }
        public int RequestFails { get { return _requestFails; } }
        public int RequestTimeouts { get { return _requestTimeouts; } set { _requestTimeouts = value; } }
        public double RequestAccessPercent { get { return _requestAccessPercent; } set { _requestAccessPercent = value; } }

        protected void SetIgnore()
        {
            if (ignoreList != null)
            {
                // Entries are not trimmed, so ".config, .log" yields " .log", which never equals
                // an extension.
                var array = ignoreList.Split(new[] { ',' });
                foreach (var s in array)
                {
                    ignore.Push(s);
                }
            }
        }

        protected bool IsIgnore(FileInfo file)
        {
            // Stack.Contains uses default string equality, so ".CONFIG" does not match ".config".
            if (ignore.Contains(file.Extension))
            {
                return true;
            }
            return false;
        }

        public static string MD5Hash(string itemToHash)
        {
            var md5Hash = MD5.Create();
            var hashItem = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(itemToHash));
            // Each hash byte becomes two lowercase hex digits, giving a 32-character row id.
            return string.Join("", hashItem.Select(s => s.ToString("x2")));
        }

        protected string SlashReplace(string input)
        {
            return input.Replace("\\", "/");
        }

        protected int CountSlashes(string input, char slash = '\\')
        {
            return input.Count(x => x == slash);
        }

        protected string CreateUrl(FileInfo file, bool createLink = false)
        {
            var physicalUrl = file.FullName.Remove(0, PhysicalDirSize);
            physicalUrl = this.SlashReplace(physicalUrl);
            if (createLink)
            {
                // Only the link form is HTML-encoded; the plain form is used as the request URI.
                var link = HttpUtility.HtmlEncode(string.Format("http://{0}/{1}", this.Domain, physicalUrl));
                return string.Format("<a href=\"{0}\">{0}</a>", link);
            }
            return string.Format("http://{0}/{1}", this.Domain, physicalUrl);
        }

        protected bool IsEnabled(FileInfo file)
        {
            // With dirLimiter 2, "css\a.css" has 1 separator and is checked, while "a\b\c.txt" has
            // 2 and is skipped.
            if (this.CountSlashes(this.GetShortened(file), Path.DirectorySeparatorChar) < dirLimiter)
            {
                return true;
            }
            return false;
        }

        protected string GetShortened(FileInfo file, string separator = "\\", bool prefix = false)
        {
            if (!prefix)
            {
                return file.FullName.Remove(0, PhysicalDirSize);
            }
            // With prefix the root is shown as "~" plus separator, e.g. "~\css\a.css".
            return string.Format("~{0}{1}", separator, file.FullName.Remove(0, PhysicalDirSize));
        }

        protected string GetIndent(FileInfo file)
        {
            // "css\a.css" yields "dirlevel-1", a CSS class for the file's depth.
            return string.Format("dirlevel-{0}", this.CountSlashes(this.GetShortened(file), Path.DirectorySeparatorChar));
        }

        protected string StatusOutput(string skin, string text, string tag = "span")
        {
            return string.Format("<{0} class=\"{1}\">{2}</{0}>", tag.ToLower(), skin.ToLower(), text);
        }

        protected string GetRequestStatus(FileInfo file)
        {
            // The request goes to the same host that served this page, so the result shows what a
            // visitor could fetch.
            var newRequest = (HttpWebRequest)WebRequest.Create(this.CreateUrl(file));
            newRequest.Timeout = this.requestTimeout;
            try
            {
                using (var response = newRequest.GetResponse())
                {
                    // Reaching here means the server returned the file without an error status, so
                    // it counts as reachable, and a status name such as "OK" is returned.
                    _requestFails++;
                    return ((HttpWebResponse)response).StatusCode.ToString();
                }
            }
            catch (WebException e)
            {
                var status = e.Status.ToString();
                switch (status)
                {
                    // ProtocolError covers HTTP error codes such as 403 or 404, so the file was
                    // refused and is reported as secure.
                    case "ProtocolError":
                        _requestSuccess++;
                        return "Secure";
                    case "Timeout":
                        _requestTimeouts++;
                        return "Timeout";

                }
                // Any other failure, such as a connection error, is counted with the refused
                // requests and its enum name is returned unchanged.
                _requestSuccess++;
                return status;
            }
            finally
            {
                // The finally block runs even after the returns above, so every request adds to
                // the total, and a 1 ms pause separates requests.
                Thread.Sleep(1);
                _requestTotal++;
            }
        }

        protected string AssertRequestStatus(string status, string skin = "default")
        {
            // skin is matched case-sensitively here but case-insensitively for "dot"; any other
            // skin yields the plain text "Default".
            if (skin == "default")
            {
                switch (status.ToLower())
                {
                    case "secure":
                        return this.StatusOutput("request-success", "Secure", "span");
                    case "404":
                        return this.StatusOutput("request-success", "Not found", "span");
                    case "ok":
                        // "ok" means the file was served, so it is marked as an error.
                        return this.StatusOutput("request-error", "Access", "span");
                    case "protocolerror":
                        return this.StatusOutput("request-success", "Secure", "span");
                    case "timeout":
                        return this.StatusOutput("request-timeout", "Timeout", "span");
                    default:
                        return this.StatusOutput("request-unknown", status, "span");
                }
            }
            if (skin.ToLower() == "dot")
            {
                switch (status.ToLower())
                {
                    case "ok":
                        // The dot skin renders an empty span, and only its classes carry the
                        // state.
                        return this.StatusOutput("dot dot-request-error", "", "span");
                    case "404":
                        return this.StatusOutput("dot dot-request-success", "", "span");
                    case "secure":
                        return this.StatusOutput("dot dot-request-success", "", "span");
                    case "access":
                        return this.StatusOutput("dot dot-request-error", "", "span");
                    case "protocolerror":
                        return this.StatusOutput("dot dot-request-success", "", "span");
                    case "timeout":
                        return this.StatusOutput("dot dot-request-timeout", "", "span");
                    default:
                        return this.StatusOutput("dot dot-request-unknown", "", "span");
                }
            }
            return "Default";
        }

        protected void ModifyData()
        {
            // Example: 3 reachable files out of 200 requests give 1.5, which Math.Round makes 2
            // (half to even), so the warning appears; 2 of 200 give exactly 1 and the
            // congratulations text. With zero requests the value is NaN, the comparison is false,
            // and the congratulations text is shown.
            RequestAccessPercent = Math.Round((double)RequestFails / RequestTotal * 100);
            if (RequestAccessPercent > 1)
            {
                EndMessage = "This means that about <b>" + RequestAccessPercent +"%</b> of your Files are unsecure! Please try to protect the remaining <b>" + RequestFails +" files</b> with the network permission needed.";
            }
            else
            {
                EndMessage = "There are no unsecured files, congratulations!";
            }
            // Notice stays unset when there were no timeouts.
            if (RequestTimeouts > 0)
            {
                Notice = "<p class=\"note\">Notice! There are a lot (" + RequestTimeouts + ") of timeouts, try to hard-reload the page (Shift + F5 and/or Ctrl + F5) and/or increase the timeout in your Sitecore configuration.</p>";
            }
        }

        protected string FilesystemOutput()
        {
            var sb = new StringBuilder();
            foreach (var file in FileInfo)
            {
                // Skips ignored extensions, files nested too deep and the file named after the
                // current request path plus ".aspx", so the page does not request itself.
                if (this.IsIgnore(file) || !this.IsEnabled(file) || file.Name == Path.GetFileNameWithoutExtension(this.Request.Path) + ".aspx")
                {
                    continue;
                }
                // The request runs before the row is built because its result feeds both status
                // cells and the access-token attribute.
                var requestStatus = this.GetRequestStatus(file);
                sb.Append($"<tr class=\"item {this.GetIndent(file)}\" data-hash-id=\"{MD5Hash(file.Name)}\">");
                sb.Append($"<td class=\"status\">{this.AssertRequestStatus(requestStatus, "dot")}</td>");
                sb.Append($"<td class=\"file-name\">{HttpUtility.HtmlEncode(file.Name)}</td>");
                sb.Append($"<td class=\"file-physical\" data-path=\"{HttpUtility.HtmlEncode(file.FullName)}\">{HttpUtility.HtmlEncode(this.GetShortened(file, "\\", true))}</td>");
                sb.Append($"<td class=\"file-url\">{this.CreateUrl(file, true)}</td>");
                sb.Append($"<td class=\"access-state\" data-access-token=\"{requestStatus}\">{this.AssertRequestStatus(requestStatus)}</td>");
                sb.Append($"<td class=\"file-type\" data-file-type=\"{HttpUtility.HtmlEncode(file.Extension.TrimStart('.'))}\">{HttpUtility.HtmlEncode(file.Extension.TrimStart('.'))}</td>");
                sb.Append("</tr>");
            }
            // Runs only after every file has been requested, since the summary depends on the
            // final counters.
            ModifyData();
            return sb.ToString();
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            SetIgnore();
            // The root and its length must be set before FilesystemOutput, which strips this
            // prefix from every file path.
            WebAppLocation = HttpContext.Current.Request.PhysicalApplicationPath;
            PhysicalDirSize = WebAppLocation.Length;
            Domain = HttpContext.Current.Request.Url.Authority;
            DirInfo = new DirectoryInfo(WebAppLocation);
            // Lists every file under the root recursively; IsEnabled filters by depth later.
            FileInfo = DirInfo.GetFiles("*.*", SearchOption.AllDirectories);
            MainOutput = FilesystemOutput();
        }
    }
}
