/*
 * Collects files matching semicolon-separated patterns into a temporary zip and uploads it to a
 * symbol server, or asks that server to delete the symbols stored for an app name and version.
 * Main parses and checks the switches, can take the version from a library's file version, builds
 * the zip, then calls Http.Authenticate followed by Http.UploadSymbols or Http.RemoveSymbols. Http
 * sends every request over HTTPS with one static cookie container, so the session cookie set by
 * Authenticate is sent with the later calls, and Authenticate has to run first. An upload is two
 * steps: a form POST returns a JSON "url", and the zip is then sent with PUT to that address. The
 * S3 class can also put a file into an Amazon S3 bucket through the AWS SDK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.IO;


namespace SendPdbsDotNet
{
    class Program
    {
        /// <summary>
        /// Returns 0 on success and -1 on any argument, file, login, upload or removal failure.
        /// Failures after parsing either jump to EXIT or fall through to it, so the temporary zip
        /// is deleted before returning.
        /// </summary>
        static int Main(string[] args)
        {
            int result = 0;
            string zipFileName = "";
            String user = "";
            String password = "";
            String appName = "";
            String appVersion = "";
            String db = "";
            String filespec = "";
            String LIBRARY = "";
            String folder = ".";
            bool recursiveFlag = false;
            bool removeFlag = false;
            // Counts total attempts, not extra ones. A value of 0 from /c makes the loop below run
            // zero times, so the run reports an upload failure without contacting the server.
            uint retryCount = 4;
            long totalSize = 0;

            try
            {
                // With no arguments, or a single help switch, only the usage text is printed, and
                // result stays 0.
                if ((args.Length == 0) || ((args.Length == 1) && ((args[0] == "/?") || (args[0] == "/help") || (args[0] == "-help") || (args[0] == "--help"))))
                {
                    usage();
                }
                else
                {
                    // Switches are read left to right, and a repeated switch overwrites the
                    // earlier value. A switch that takes a value moves i past that value with ++i,
                    // so the value is never read as a switch. If such a switch comes last and has
                    // no value, the default is kept. Unknown arguments are skipped.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] == "/u")
                        {
                            if (args.Length > ++i)
                            {
                                user = args[i];
                            }

                        }
                        else if (args[i] == "/p")
                        {
                            if (args.Length > ++i)
                            {
                                password = args[i];
                            }

                        }
                        else if (args[i] == "/b")
                        {
                            if (args.Length > ++i)
                            {
                                db = args[i];
                            }

                        }
                        else if (args[i] == "/a")
                        {
                            if (args.Length > ++i)
                            {
                                appName = args[i];
                            }

                        }
                        else if (args[i] == "/v")
                        {
                            if (args.Length > ++i)
                            {
                                appVersion = args[i];
                            }

                        }
                        else if (args[i] == "/l")
                        {
                            if (args.Length > ++i)
                            {
                                LIBRARY = args[i];
                            }

                        }
                        else if (args[i] == "/s")
                        {
                            recursiveFlag = true;
                        }
                        else if (args[i] == "/d")
                        {
                            if (args.Length > ++i)
                            {
                                folder = args[i];
                            }

                        }
                        else if (args[i] == "/f")
                        {
                            if (args.Length > ++i)
                            {
                                filespec = args[i];
                            }
                        }
                        else if (args[i] == "/c")
                        {
                            if (args.Length > ++i)
                            {
                                try
                                {
                                    // uint.Parse rejects negative numbers, text that is not a
                                    // number, and values too large for a uint. Any of these ends
                                    // the run with -1.
                                    retryCount = uint.Parse(args[i]);
                                }
                                catch
                                {
                                    Console.WriteLine("Error parsing RETRIES ({0})", args[i]);
                                    result = -1;
                                    goto EXIT;
                                }
                            }
                        }
                        else if (args[i] == "/r")
                        {
                            removeFlag = true;
                        }
                    }

                    // The checks run in this order, and only the first missing or conflicting
                    // argument is reported.
                    if (String.IsNullOrEmpty(user))
                    {
                        Console.WriteLine("ERROR: The /u (user) argument must be specified");
                        result = -1;
                    }
                    else if (String.IsNullOrEmpty(password))
                    {
                        Console.WriteLine("ERROR: The /p (password) argument must be specified");
                        result = -1;
                    }
                    else if (String.IsNullOrEmpty(db))
                    {
                        Console.WriteLine("ERROR: The /b (database) argument must be specified");
                        result = -1;
                    }
                    else if (String.IsNullOrEmpty(appName))
                    {
                        Console.WriteLine("ERROR: The /a (appname) argument must be specified");
                        result = -1;
                    }
                    else if (String.IsNullOrEmpty(filespec) && (removeFlag == false))
                    {
                        Console.WriteLine("ERROR: Either the /f (filespec) or /r (remove symbols) argument must be specified");
                        result = -1;
                    }
                    else if (String.IsNullOrEmpty(appVersion) && String.IsNullOrEmpty(LIBRARY))
                    {
                        Console.WriteLine("ERROR: Either the /v (version) or /l (library) argument must be specified");
                        result = -1;
                    }
                    else if (!String.IsNullOrEmpty(appVersion) && !String.IsNullOrEmpty(LIBRARY))
                    {
                        Console.WriteLine("ERROR: The /v (version) and /l (library) arguments are mutually exclusive");
                        result = -1;
                    }
                    else
                    {
                        // If the LIBRARY argument is specified, it trumps the VERSION argument
                        if (!String.IsNullOrEmpty(LIBRARY))
                        {
                            // The library path is resolved against the /d folder. For example, /d
                            // C:\Build with /l MyApp.exe reads C:\Build\MyApp.exe. An absolute /l
                            // path is used as given, because Path.Combine returns the second path
                            // when it is rooted.
                            LIBRARY = Path.Combine(folder, LIBRARY);
                            try
                            {
                                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(LIBRARY);
                                appVersion = String.Format("{0}.{1}.{2}.{3}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                            }
                            catch
                            {
                                Console.WriteLine("ERROR: unable to obtain version info for LIBRARY ({0})", LIBRARY);
                                result = -1;
                                goto EXIT;
                            }
                        }

                        // In remove mode no zip is built, so zipFileName stays empty and the
                        // File.Exists check at EXIT finds nothing to delete.
                        if( removeFlag == false )
                        {
                            Console.WriteLine("Uploading symbols for {0}-{1} to database {2}", appName, appVersion, db);

                            // GetRandomFileName returns an 8.3 name. Its first eight characters,
                            // upper-cased, are followed by a hyphen, the UTC time as
                            // year-month-day-hour-minute-second, and ".zip". The file is created
                            // in the current working directory, not in the search folder.
                            zipFileName = Path.GetRandomFileName().Substring(0, 8).ToUpper() + '-' + String.Format("{0:yyyy-MM-dd-HH-mm-ss}", DateTime.UtcNow) + ".zip";
                            int zipCount = 0;
                            using (FileStream zipToOpen = new FileStream(zipFileName, FileMode.Create))
                            {
                                using (ZipArchive zip = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                                {
                                    DirectoryInfo folderInfo = new DirectoryInfo(folder);
                                    // Uses case-insensitive comparison, so names differing only in
                                    // letter case are treated as the same name, as Windows does.
                                    HashSet<string> entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    // Each pattern is searched on its own. Empty pieces are
                                    // dropped, so "*.pdb;;*.dll" is searched as two patterns.
                                    foreach (string filter in filespec.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        var fileInfoArray = folderInfo.GetFiles(filter, recursiveFlag ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                                        // One pattern with no matches aborts the whole run. The
                                        // goto leaves both using blocks, which closes the archive
                                        // and its stream before EXIT deletes the partial zip.
                                        if (fileInfoArray.Count() == 0)
                                        {
                                            Console.WriteLine("ERROR: no file(s) found corresponding to filespec ({0})", filter);
                                            result = -1;
                                            goto EXIT;
                                        }
                                        else
                                        {
                                            foreach (FileInfo file in fileInfoArray)
                                            {
                                                Console.WriteLine("adding '{0}'", file.FullName);
                                                // Entries are stored under the bare file name. With
                                                // /s a name already taken by a file in another
                                                // subfolder is stored under its path relative to
                                                // the search folder instead, e.g. "sub/MyApp.pdb".
                                                string entryName = entryNames.Add(file.Name) ? file.Name : file.FullName.Substring(folderInfo.FullName.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                                                // Each source file is compressed into the archive as
                                                // it is found.
                                                zip.CreateEntryFromFile(file.FullName, entryName);
                                                ++zipCount;
                                                // Adds up the uncompressed sizes of the source
                                                // files, not the size of the finished zip. The total
                                                // is sent to the server as "size".
                                                totalSize += file.Length;
                                            }
                                        }
                                    }
                                }
                            }
                            // This point is reached with zero files only when filespec holds no
                            // non-empty pattern, for example ";". Any real pattern has already
                            // either added files or jumped to EXIT.
                            if( zipCount == 0)
                            {
                                Console.WriteLine("ERROR: no file(s) found corresponding to filespec ({0})", filespec);
                                result = -1;
                                goto EXIT;
                            }

                        }

                        // make the web call to remove symbols?
                        if (removeFlag == true)
                        {
                            // Removal makes a single login attempt and a single delete request,
                            // with no retries.
                            if (Http.Authenticate(db, user, password) == false)
                            {
                                Console.WriteLine("Error logging into server.  Please check credentials.");
                                result = -1;
                            }
                            else if (Http.RemoveSymbols(db, appName, appVersion))
                            {
                                Console.WriteLine("Symbols removed");
                            }
                            else
                            {
                                Console.WriteLine("Error removing symbols");
                                result = -1;
                            }
                        }
                        else
                        {
                            bool uploaded = false;
                            // Each attempt logs in again before uploading, and a failed login uses
                            // up an attempt. A 2-second pause follows every failure, including the
                            // last one. With the default of 4, four failed attempts take about 8
                            // seconds of sleep in total.
                            for (int retryAttempts = 0; retryAttempts < retryCount; retryAttempts ++)
                            {
                                if (Http.Authenticate(db, user, password) == false)
                                {
                                    Console.WriteLine("Error logging into server.  Please check credentials.");
                                    Thread.Sleep(2000);
                                    continue;
                                }

                                uploaded = Http.UploadSymbols(db, appName, appVersion, totalSize, zipFileName);
                                if (uploaded)
                                {
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(2000);
                                    continue;
                                }
                            }
                            
                            if( uploaded == false)
                            {
                                Console.WriteLine("Error uploading symbols.");
                                result = -1;
                            }
                        }

                    }
                }
            // Both the gotos and normal completion arrive here. An exception thrown earlier in the
            // try skips this label and goes straight to the handler below.
            EXIT:

                // Cleanup zip file if it exists.
                if (File.Exists(zipFileName))
                {
                    File.Delete(zipFileName);
                }
            }
            catch (Exception err)
            {
                // Any exception not caught deeper in, such as an unreadable folder or a JSON parse
                // error in RemoveSymbols, is reported by its message only and gives -1.
                Console.WriteLine("ERROR: {0}", err.Message);
                result = -1;
            }
            return result;

        }

        private static void usage()
        {
            Console.WriteLine(@"
USAGE: sendPdbs.exe /u USER /p PASSWORD /a APPNAME {/v VERSION | /l LIBRARY} [/b DATABASE] [[/s] [/e] /d PATH /f FILESPEC1] | [/r]]");
            Console.WriteLine("\n\tThis utility searches your build tree for Windows symbol/exectuable");
            Console.WriteLine("\tfiles and uploads them to the DorteRo server.");
            Console.WriteLine("\n\tRequired parameters:");
            Console.WriteLine("\t /u USER      DorteRo username");
            Console.WriteLine("\t /p PASSWORD  DorteRo password");
            Console.WriteLine("\t /b DATABASE  DorteRo database");
            Console.WriteLine("\t /a APPNAME   AppName for the symbol files (e.g. /a MyApp)");
            Console.WriteLine("\t /v VERSION   Version number of AppName (e.g. /v 1.0), required if /l not set");
            Console.WriteLine("\t /l LIBRARY   Library from which to extract file version info (e.g. /l MyApp.exe), required if /v not set");
            Console.WriteLine("\n\tThen use either the following parameters:");
            Console.WriteLine("\t /s           Search subdirectories, optional");
            Console.WriteLine("\t /d PATH      Folder to search (e.g. /d \"C:\\Folder\")");
            Console.WriteLine("\t /f FILE      Filespec to search (e.g. /f \"*.pdb;*.dll;MyApp.exe\")");
            Console.WriteLine("\t /c RETRIES   Number of retries to attempt each upload. Optional, defaults to 4.");
            Console.WriteLine("\n\tOr use the following single parameter:");
            Console.WriteLine("\t /r           Remove symbols from server");
        }

        public static class Http
        {
            public static string SymbolUriSpec = "{0}.dortero.com/api/symbols.php";
            public static string AuthenticateUriSpec = "{0}.dortero.com/api/authenticate.php";
            /// <summary>
            /// Shared by every request, including the PUT in UploadSymbols, so the login session
            /// carries across calls within one process.
            /// </summary>
            public static CookieContainer cookieContainer = new CookieContainer();

            public static bool Authenticate(string database, string username, string passwd)
            {
                string uri = string.Format(AuthenticateUriSpec, database);

                Dictionary<string, string> postParameters = new Dictionary<string, string>();
                postParameters.Add("email", System.Uri.EscapeDataString(username));
                postParameters.Add("password", System.Uri.EscapeDataString(passwd));

                string resp = PostRequest(uri, postParameters);
                // Succeeds only when the body is exactly "true". A non-200 reply gives an empty
                // body, and a failed request gives Request's exception text, so both count as a
                // failed login.
                if (resp.CompareTo("true") == 0)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The query values are escaped, so an app name or version may hold '&amp;', '#' or
            /// spaces.
            /// </summary>
            public static bool RemoveSymbols(string database, string appName, string appVersion)
            {
                // The parameters travel in the query string of a DELETE request with no body. For
                // example, app "My App" is sent as appName=My%20App.
                string uri = string.Format(SymbolUriSpec, database)
                    + string.Format("?dbName={0}", Uri.EscapeDataString(database))
                    + string.Format("&appName={0}", Uri.EscapeDataString(appName))
                    + string.Format("&appVersion={0}", Uri.EscapeDataString(appVersion))
                    ;

                // remove symbols
                string resp = Http.DeleteRequest(uri);
                var serializer = new JavaScriptSerializer();
                // Expects a flat JSON object with string values. A "Status" key matching
                // "Success", ignoring letter case, means success. A missing Status is treated as
                // "Failed". A body that is not JSON makes Deserialize throw, and that exception
                // reaches Main's handler.
                var jsonResp = serializer.Deserialize<Dictionary<string, string>>(resp);
                String status = "Failed";
                foreach (string key in jsonResp.Keys) {
                    if (key == "Status") {
                        status = jsonResp[key];
                        break;
                    }
                }
                if (String.Compare(status, "Success", StringComparison.OrdinalIgnoreCase) == 0) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Posts the upload metadata to get an upload address, then streams the zip there with
            /// PUT using the same cookies. Returns true only for an HTTP 200 reply to the PUT. Any
            /// exception is caught and gives false, so Main's retry loop can try again.
            /// </summary>
            public static bool UploadSymbols(string database, string appname, string version, long size, string zipArchive)
            {
                try
                {
                    string uri = string.Format(SymbolUriSpec, database);

                    Dictionary<string, string> postParameters = new Dictionary<string, string>();
                    postParameters.Add("dbName", database);
                    postParameters.Add("appName", appname);
                    postParameters.Add("appVersion", version);
                    postParameters.Add("size", size.ToString());
                    // Only the zip's file name is sent, since the zip lives in the working
                    // directory. The file contents go in the PUT below.
                    postParameters.Add("symFileName", zipArchive);

                    String url = null;
                    String error = null;

                    string resp = Http.PostRequest(uri, postParameters);
                    var serializer = new JavaScriptSerializer();
                    var jsonResp = serializer.Deserialize<Dictionary<string, string>>(resp);
                    // The key names are case-sensitive. Keys other than "url" and "Error" are
                    // ignored.
                    foreach (String key in jsonResp.Keys)
                    {
                        switch (key)
                        {
                            case "url":
                                url = jsonResp[key];
                                break;
                            case "Error":
                                error = jsonResp[key];
                                break;
                        }
                    }

                    // A missing "url" covers a reply with only an "Error" key, as well as any
                    // other JSON without the upload address.
                    if (url == null)
                    {
                        Console.WriteLine("Unable to retrieve upload URL for {0}", uri);
                        if (error != null)
                        {
                            Console.WriteLine(error);
                        }
                        return false;
                    }

                    Console.WriteLine("Uploading {0}", zipArchive);

                    // The returned url must be an absolute address. WebRequest.Create throws for
                    // anything else, and that exception is caught below.
                    var request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                    request.Method = "PUT";
                    request.ContentType = @"application/zip, application/octet-stream";
                    request.CookieContainer = cookieContainer;
                    // Allows up to one hour (3,600,000 ms) for the transfer, compared with 60
                    // seconds for the small requests made through Request.
                    request.Timeout = 3600000;

                    using (Stream r = request.GetRequestStream())
                    {
                        // The file is streamed in 8000-byte chunks so the whole zip is never held
                        // in memory.
                        byte[] buffer = new byte[8000];
                        using (FileStream fs = new FileStream(zipArchive, FileMode.Open, FileAccess.Read))
                        {
                            int i = 0;
                            while ((i = fs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                r.Write(buffer, 0, i);
                            }
                        }
                    }
                    // HttpWebRequest.GetResponse throws a WebException for 4xx and 5xx statuses,
                    // and those are handled by the catch. A success status other than 200 returns
                    // false.
                    using (var response = request.GetResponse() as HttpWebResponse)
                    {
                        Console.WriteLine("Response = {0}", response.StatusDescription);
                        return (response.StatusCode == HttpStatusCode.OK);
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine("Exception uploading zip: {0}", err.Message);
                    return false;
                }
            }

            /// <summary>
            /// Sends a GET with no form body through Request, so it gets the same HTTPS prefix,
            /// cookies and error-as-text result.
            /// </summary>
            public static string GetRequest(string server)
            {
                return Http.Request(server, "GET");
            }

            public static string PostRequest(string server, Dictionary<string, string> postParameters)
            {
                return Http.Request(server, "POST", postParameters);
            }

            public static string DeleteRequest(string server)
            {
                return Http.Request(server, "DELETE");
            }

            // Uri.EscapeUriString does not escape the '+', '&' and '=' characters, which split form fields
            public static string EscapeUriStringAndPlusCharacters(string uri)
            {
                // For example, "a+b=c&d" becomes "a%2Bb%3Dc%26d", and a space becomes %20. The
                // added replacements only bring in '%', digits and letters, so their order does
                // not matter.
                string str = Uri.EscapeUriString(uri);
                str = str.Replace("+", "%2B").Replace("&", "%26").Replace("=", "%3D");
                return str;
            }

            // UPLOAD/POST
            public static string Request(string server, String method, Dictionary<string, string> postParameters = null)
            {
                string resp = "";

                try
                {
                    // Specify HTTPS as the protocol
                    Uri uri = new Uri("https://" + server);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Accept = "*/*";
                    request.AllowAutoRedirect = true;
                    request.UserAgent = "http_requester/0.1";
                    // This 60-second limit applies to logins, metadata posts and deletes.
                    request.Timeout = 60000;
                    request.Method = method;
                    request.CookieContainer = cookieContainer;
                    if (postParameters != null)
                    {
                        string postData = "";

                        // Builds key=value pairs joined by '&', in the dictionary's enumeration
                        // order. For example, dbName "acme" and appName "My App" become
                        // "dbName=acme&appName=My%20App".
                        foreach (string key in postParameters.Keys)
                        {
                            if (!string.IsNullOrEmpty(postData))
                            {
                                postData += "&";
                            }
                            postData += Http.EscapeUriStringAndPlusCharacters(key) + "=" + Http.EscapeUriStringAndPlusCharacters(postParameters[key]);
                        }

                        // A null or empty dictionary sends no body and sets no content type.
                        if (postData.Length > 0) {
                            request.ContentType = "application/x-www-form-urlencoded";
                            var requestData = new ASCIIEncoding().GetBytes(postData);
                            // ContentLength is set from the encoded byte count before the stream
                            // is opened, as HttpWebRequest requires when the length is fixed.
                            request.ContentLength = requestData.Length;
                            using (var requestStream = request.GetRequestStream())
                            {
                                requestStream.Write(requestData, 0, requestData.Length);
                            }
                        }
                    }
                    
                    // A 4xx or 5xx status makes GetResponse throw, and the catch turns that into
                    // the error text. Only replies that do not throw reach the status check below.
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var s = response.GetResponseStream();
                        StreamReader r = new StreamReader(s);
                        resp = r.ReadToEnd();
                    }

                    response.Close();

                }
                catch (Exception err)
                {
                    resp = "Exception during Http Request: " + err.Message;
                }

                return resp;
            }
        }

        public static class S3
        {
            /// <summary>
            /// Builds the key as database/app-version/file name. For example, db "acme", app
            /// "MyApp", version "1.0" and path C:\tmp\X.zip give "acme/MyApp-1.0/X.zip" in a fixed
            /// bucket.
            /// </summary>
            public static bool UploadSymbolZipFile(string db, string app, string ver, string filepath)
            {
                var bucketname = "dortero-symbols";
                var key = db + "/" + app + "-" + ver + "/" + Path.GetFileName(filepath);
                return UploadFile(bucketname, key, filepath);
            }

            public static bool UploadFile(string bucket, string key, string filepath)
            {
                try
                {
                    // The client targets the US East 1 region and is disposed as soon as the copy
                    // ends.
                    using (IAmazonS3 client = new AmazonS3Client(RegionEndpoint.USEast1))
                    {
                        S3FileInfo s3FileInfo = new S3FileInfo(client, bucket, key);
                        // Passing true overwrites an existing object with the same key, so
                        // uploading the same app version again replaces the earlier zip.
                        s3FileInfo.CopyFromLocal(filepath, true);
                    }
                }
                catch (Exception err)
                {
                    // Any SDK or file error is reported and turned into false, so callers see a
                    // bool rather than an exception.
                    Console.WriteLine(string.Format("Can't upload {0} to s3 bucket {1}, key {2}.", filepath, bucket, key, err.Message));
                    return false;
                }

                return true;
            }
        }
    }
}
