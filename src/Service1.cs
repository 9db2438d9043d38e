/*
 * Runs a Windows service that serves a small JSON HTTP API over HttpListener. OnStart (or
 * debugstart) starts a thread running StartHTTPServer, which reads the port from a preferences
 * file, starts the listener and keeps calling HandleIncomingConnections. That handler serves one
 * request at a time. The path segment "initiateconnection" opens a session and stores a key/IV
 * pair under a new session key. Any other first segment must be an integer API type, paired with a
 * `uniquekey` query value that consumes one stored session; after the checks pass, the work is
 * handed to `wellalia_visma.Class1.ProcessingRequest`. The Get* helpers query tables through the
 * shared client, request and context that ConnectToWellalia must set up first, and the
 * DictionaryToJson helpers build JSON text by string formatting.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Visma.BusinessServices.Client;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;

namespace solverio
{
    /// <summary>
    /// Holds every piece of service state in static fields, so the listener thread, the request
    /// loop and the table helpers all read and write the same values.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// The "+" host accepts requests for any host name. The literal word "port" is a
        /// placeholder that StartHTTPServer replaces once with portno. After that the placeholder
        /// is gone, so a second call keeps the first port.
        /// </summary>
        public static string url = "http://+:port/";
        /// <summary>
        /// Default port, used when the preferences file is missing or its port element does not
        /// parse as an integer.
        /// </summary>
        public static int portno = 8080;

        /// <summary>
        /// Counts processed requests whose path is not /favicon.ico. It is incremented only after
        /// ProcessingRequest returns, so rejected requests are not counted.
        /// </summary>
        public static int pageViews = 0;
        /// <summary>
        /// Pre-incremented at the top of each request before any validation, so the first request
        /// logs as 1 and rejected requests are counted too.
        /// </summary>
        public static int requestCount = 0;
        /// <summary>
        /// Overwritten by every request that passes the date check, so these hold the values of the
        /// most recent request rather than per-request data.
        /// </summary>
        public static string dateFrom = "";
        public static string dateTo = "";
        public static String modifiedDate = "";

        /// <summary>
        /// Created and started in StartHTTPServer and stopped in OnStop; it is null until the
        /// server thread has started.
        /// </summary>
        public static HttpListener listener;
        /// <summary>
        /// Set only by ConnectToWellalia. Every Get* method dereferences client, request and
        /// context, so ConnectToWellalia must run before any of them.
        /// </summary>
        public static GenericServiceClient client = null;
        public static RequestBuilder request;
        public static Context context;

        /// <summary>
        /// Composite format string for string.Format: {0} takes the page view count and {1} is
        /// inserted verbatim as extra attribute text on the submit input.
        /// </summary>
        public static string pageData =
            "<!DOCTYPE>" +
            "<html>" +
            "  <head>" +
            "    <title>HttpListener Example</title>" +
            "  </head>" +
            "  <body>" +
            "    <p>Page Views: {0}</p>" +
            "    <form method=\"post\" action=\"shutdown\">" +
            "      <input type=\"submit\" value=\"Shutdown\" {1}>" +
            "    </form>" +
            "  </body>" +
            "</html>";

        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Each value is a distinct power of two, so they can be OR-ed together as bit flags, like
        /// the 64 and 128 bits the request loop tests on apitype.
        /// </summary>
        internal static int accid = 1;
        internal static int custid = 2;
        internal static int suppid = 4;
        internal static int empid = 8;
        internal static int productid = 16;
        internal static int transactionid = 32;

        /// <summary>
        /// Maps a session key (32 hex digits) to its key and IV strings. Entries are added on
        /// "initiateconnection" and removed by the next data request that names the session, so
        /// each session serves one data request.
        /// </summary>
        static ConcurrentDictionary<string, string>
                    uniquekey_aeskey = new ConcurrentDictionary<string, string>();
        static ConcurrentDictionary<string, string>
                    uniquekey_aesiv = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Logger named after the declaring type via reflection; the same instance is handed to
        /// Class1 when the request loop starts.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger
                (MethodBase.GetCurrentMethod().DeclaringType);

        public Service1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loops forever, awaiting one request and fully answering it before accepting the next, so
        /// requests are processed one at a time. Every rejection writes a JSON body, closes the
        /// response and continues. The method returns only when an exception escapes into the
        /// outermost catch, for example when GetContextAsync fails after the listener is stopped.
        /// </summary>
        public static async Task HandleIncomingConnections()
        {
            try {
            log.InfoFormat("Running as me");
            log.Error("This will appear in red in the console and still be written to file!");
            // Shares this logger with Class1 before any request is processed, so its output goes
            // to the same appenders.
            wellalia_visma.Class1.log = log;
            while (true)
            {
                // Will wait here until we hear from a connection
                HttpListenerContext ctx = await listener.GetContextAsync();
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse resp = ctx.Response;

                try {
                	int apitype;
                	
                	// Logs the request path, method, host, remote endpoint and user agent before
                	// any validation.
                	log.Info("Request #: " + ++requestCount);
                    log.Info(req.Url.GetLeftPart(UriPartial.Path));
                                      log.Info(req.HttpMethod);
                                      log.Info(req.UserHostName);
                                      log.Info(req.RemoteEndPoint);
                                      log.Info(req.UserAgent);
                									
                	// Segments includes the leading "/", so a bare "/" yields one segment and is
                	// rejected here; "/17" yields ["/", "17"].
                	if (req.Url.Segments.Length < 2)
                    {
                        string outputjson = "{\"Error\":Invalid URL format}";
                       byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                                    // ContentLength64 is set before the write so the body is sent
                                    // with a fixed length; the same write-then-Close sequence
                                    // repeats on every exit path.
                                    resp.ContentType = "text/json";
                                    resp.ContentEncoding = Encoding.UTF8;
                                    resp.ContentLength64 = outputjsonbytes.Length;
                                    await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
                        resp.Close();
                        log.Error("{\"Error\":Invalid URL format}");
                        // Skips the rest of the loop body and goes back to waiting for the next
                        // connection.
                        continue;
                    }
                    try {
                    	string apitypestr;
                    	// Strips one trailing slash from the first segment, so "/17/abc" and "/17"
                    	// both give "17".
                    	if(req.Url.Segments[1].EndsWith("/")) {
                    		apitypestr = req.Url.Segments[1].Substring(0, req.Url.Segments[1].Length - 1);
                    	}
                    	else {
                    		apitypestr = req.Url.Segments[1];
                    	}
                    	// if initiateconnection is there then dont parse, do it locally
                    	if(apitypestr.Equals("initiateconnection",StringComparison.InvariantCultureIgnoreCase)) {
                    		// initialise new session, create a new random guid for this session
                    		Guid guid = Guid.NewGuid();
                        	// The "N" format gives 32 hex digits with no hyphens, which is the
                        	// form clients must later send back as uniquekey.
                        	string sessionkey = guid.ToString("N");

                        	wellalia_visma.Class1 cclass = new wellalia_visma.Class1();
                        	string aeskey = "";
                        	string aesiv = "";
                        	// InitiateSession returns the JSON body sent to the client and fills
                        	// the key and IV through the ref parameters; those two values are what
                        	// gets stored for the session.
                        	string outputjson = cclass.InitiateSession(sessionkey, ref aeskey, ref aesiv);
                        	
                        	// Registers the pair under the new session key so a later request can
                        	// present it; this request ends here without any date or query checks.
                        	uniquekey_aeskey.TryAdd(sessionkey, aeskey);
                        	uniquekey_aesiv.TryAdd(sessionkey, aesiv);
                        	
                        	byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                        	
                            resp.ContentType = "text/json";
                            resp.ContentEncoding = Encoding.UTF8;
                            resp.ContentLength64 = outputjsonbytes.Length;
                            await resp.OutputStream.WriteAsync(
                                outputjsonbytes, 0, outputjsonbytes.Length);
                            resp.Close();
                        	continue;
                    	}
                    	else {
                    		// int.Parse throws on non-numeric or out-of-range text, such as "abc"
                    		// or "99999999999", and the catch below turns that into the
                    		// invalid-URL response.
                    		apitype = int.Parse(apitypestr);
                    	}
                    }
                    catch (Exception e) {
                    	string outputjson = "{\"Error\":Invalid URL format}";
                        byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                                    resp.ContentType = "text/json";
                                    resp.ContentEncoding = Encoding.UTF8;
                                    resp.ContentLength64 = outputjsonbytes.Length;
                                    await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
                        resp.Close();
                        log.Error("{\"Error\":Invalid URL format}", e);
                    	continue;
                    }
                    
                    // ParseQueryString decodes the query and Get returns null when the parameter
                    // is absent. The key must be present in both session maps to pass.
                    string uniquekey = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("uniquekey");
                    if(uniquekey == null || uniquekey.Length == 0 ||
                       !uniquekey_aesiv.ContainsKey(uniquekey) ||
                       !uniquekey_aeskey.ContainsKey(uniquekey)) {
                    	
                        	string outputjson = "{\"Error\":Invalid Request}";
	                        byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                                    resp.ContentType = "text/json";
                                    resp.ContentEncoding = Encoding.UTF8;
                                    resp.ContentLength64 = outputjsonbytes.Length;
                                    await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
	                        resp.Close();
                            log.Error("{\"Error\":Invalid Request}");
	                        continue;
                    }
                    
                    // Defaults to 1 and is read from the query only when bit 64 or 128 is set. For
                    // example, apitype 65 (64|1) must carry tablenum, while apitype 17 always uses
                    // 1.
                    int tablenum = 1;
                    if(((apitype & 64) == 64) ||
                       ((apitype & 128) == 128)) {
                       	
                    	string tablenumstr = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("tablenum");
                    	// A tablenum that is missing or not an integer rejects the request before
                    	// the session is consumed, so the client can retry with the same
                    	// uniquekey.
                    	if(tablenumstr == null || !int.TryParse(tablenumstr, out tablenum)) {
                    		
                        	string outputjson = "{\"Error\":Invalid Request}";
	                        byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                                    resp.ContentType = "text/json";
                                    resp.ContentEncoding = Encoding.UTF8;
                                    resp.ContentLength64 = outputjsonbytes.Length;
                                    await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
	                        resp.Close();
                            log.Error("{\"Error\":Invalid Request}");
	                        continue;
                    	}
                    }
                    
                    //retrieve aes data
                    string aes_key;
                    string aes_iv;
                    // Removing the entries consumes the session: a second request with the same
                    // uniquekey fails the check above. Any rejection from here on, such as a bad
                    // date, still uses up the session.
                    uniquekey_aeskey.TryRemove(uniquekey,out aes_key);
                    uniquekey_aesiv.TryRemove(uniquekey,out aes_iv);
                    
                    string dateFrm = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("datefrm");
                    string dateT = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("dateto");
                    int temp;
                    // Accepts only exactly six characters that parse as an int, such as "123456";
                    // a null, shorter or longer value, or text with letters, is rejected.
                    if (dateFrm== null || dateFrm.Length != 6 || !int.TryParse(dateFrm, out temp))
                    {
                        string outputjson = "{\"Error\":Invalid datefrom}";
                        byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                         resp.ContentType = "text/json";
                        resp.ContentEncoding = Encoding.UTF8;
                        resp.ContentLength64 = outputjsonbytes.Length;
                        await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
                        resp.Close();
                         log.Error("{\"Error\":Invalid datefrom}");
                        continue;
                    }
                   // Stored in the shared static field, which is what is later passed to
                   // ProcessingRequest.
                   dateFrom = dateFrm;
                    // Same six-character integer rule as datefrm, applied to dateto.
                    if (dateT == null || dateT.Length != 6 || !int.TryParse(dateT, out temp))
                    {
                        
                        string outputjson = "{\"Error\":Invalid dateto}";
                        byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                         resp.ContentType = "text/json";
                        resp.ContentEncoding = Encoding.UTF8;
                        resp.ContentLength64 = outputjsonbytes.Length;
                        await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
                        resp.Close();
                         log.Error("{\"Error\":Invalid dateto}");
                        continue;
                    }
                    dateTo = dateT;
                   
                    bool modDateReq = false;
                    int modDate = 0;
                    String userMod = "";
                    String passMod = "";
                    String site= "";
                    // These four optional parameters are forwarded to ProcessingRequest as strings
                    // and may be null when none is supplied.
                    String compid = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("vismacompanyid");
                    site = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("vismasiteid");
                    userMod = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("vismausername");
                    passMod = System.Web.HttpUtility.ParseQueryString(req.Url.Query).Get("vismapassword");
                    bool isAnyVismaParamPassed = false;

                    // Becomes true when any one of the four parameters is present. Because ||
                    // short-circuits, the TryParse clause is reached only when compid is null,
                    // where its own null check stops it, so modDate stays 0 and compid is
                    // forwarded as the raw string.
                    if(compid != null || site != null || userMod != null || passMod != null || (compid != null && !int.TryParse(compid, out modDate))) {
                             isAnyVismaParamPassed = true;
                    }
                    if (isAnyVismaParamPassed ){
                            // All four parameters are required once any of them is given.
                            // Supplying, say, only vismacompanyid and vismasiteid is rejected;
                            // supplying none leaves modDateReq false.
                            if(compid == null || site == null || userMod == null || passMod == null || compid == null)
                            {
                                   
                            string outputjson = "{\"Error\":Invalid visma business inputs}";
                            byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                             resp.ContentType = "text/json";
                            resp.ContentEncoding = Encoding.UTF8;
                            resp.ContentLength64 = outputjsonbytes.Length;
                            await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
                            resp.Close();
                            continue;
                            }
                            else
                            {
                            modDateReq = true;
                            }
                    }
                    bool returnOutput = true;
                    wellalia_visma.Class1 class1 = new wellalia_visma.Class1();
                    // Passes the API type, the stored date strings, the optional four parameters,
                    // the consumed session key and IV, and tablenum. The returned string becomes
                    // the response body as-is.
                    string output = class1.ProcessingRequest(apitype, 
                    	returnOutput, 
                    	Service1.dateFrom,
                       Service1.dateTo,
                       modDateReq, compid, userMod, passMod, site,
                       aes_key, aes_iv, tablenum);
                    
                    // Page views skip favicon requests and count only requests that reached this
                    // point.
                    if(req.Url.AbsolutePath != "/favicon.ico")
                        pageViews += 1;

                    if (!returnOutput)
                    {
                        output = "{\"Status\":\"Success\"}";
                    }
                   
                    // Encodes the result as UTF-8 and reports its byte length, not its character
                    // count, as the content length.
                    byte[] outputbytes = System.Text.Encoding.UTF8.GetBytes(output);
                                    resp.ContentType = "text/json";
                                    resp.ContentEncoding = Encoding.UTF8;
                                    resp.ContentLength64 = outputbytes.Length;
                                    await resp.OutputStream.WriteAsync(outputbytes, 0, outputbytes.Length);
                    resp.Close();
                	
                }catch(Exception e) {
                    log.Error(e);

                    // The loop body runs once and then breaks. Its inner try means a failed write,
                    // for example when headers were already sent or the client disconnected, is
                    // only logged and the response is still closed.
                    while (true)
                    {
                        try
                        {
                            // Builds the error body through DictionaryToJson so that quotes and
                            // backslashes in the exception message are escaped.
                            string outputjson = DictionaryToJson(new Dictionary<string, string> { { "error", e.Message } });
                            byte[] outputjsonbytes = System.Text.Encoding.UTF8.GetBytes(outputjson);
                            resp.ContentType = "text/json";
                            resp.ContentEncoding = Encoding.UTF8;
                            resp.ContentLength64 = outputjsonbytes.Length;
                            await resp.OutputStream.WriteAsync(outputjsonbytes, 0, outputjsonbytes.Length);
                        }
                        catch(Exception es)
                        {
                            log.Error(es);
                        }
                        resp.Close();
                        break;
                    }
                }
                
            }
            } catch (System.Exception e) {
                log.Error(e);
            }
        }

        /// <summary>
        /// Runs the server on a foreground thread, so the process stays alive while it runs, which
        /// allows running outside the service controller.
        /// </summary>
        public void debugstart()
        {
            // Start the thread to listen for the request
            Thread update = new Thread(StartHTTPServer);
            update.Start();
        }
        /// <summary>
        /// Returns as soon as the thread is started, so the service controller is not blocked. The
        /// thread is marked as background so it does not keep the process alive on its own.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                
                log.Info("Starting thread");
                // Start the thread to listen for the request
                Thread update = new Thread(StartHTTPServer);
                update.IsBackground = true;
                update.Start();
            }
            catch (Exception e)
            {
                log.Error(e);

            }
        }



        /// <summary>
        /// Blocks its calling thread for the life of the server. Any failure before the listener
        /// starts, such as malformed XML or a failed Start, is logged here and the server never
        /// listens.
        /// </summary>
        public static void StartHTTPServer()
        {

            try
            {
                // CommonApplicationData is the machine-wide application data folder (typically
                // C:\ProgramData on Windows).
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
               
                if (Directory.Exists(folder + @"\prisolveVismaIntegration") && File.Exists(folder + @"\prisolveVismaIntegration\preferences.xml"))
                {

                    XmlDocument doc = new XmlDocument();
                    doc.Load(folder + @"\prisolveVismaIntegration\preferences.xml");
                    // Uses the first "port" element anywhere in the document; non-integer text is
                    // ignored by the empty catch and portno stays at its current value.
                    var nodes = doc.GetElementsByTagName("port");
                    if (nodes != null && nodes.Count > 0)
                    {
                        try
                        {
                            portno = int.Parse(nodes[0].InnerText);
                        }
                        catch
                        {

                        }
                    }
                }
                url = url.Replace("port", portno.ToString());
                // Create a Http server and start listening for incoming connections
                listener = new HttpListener();
                listener.Prefixes.Add(url);
                listener.Start();
                log.Info("Listening for connections on " + url);
                // HandleIncomingConnections only returns after its own loop ends on an exception.
                // GetResult blocks this thread until then, and the loop restarts it while the
                // listener is still listening. Once OnStop stops the listener, IsListening is
                // false and the thread finishes.
                while (listener.IsListening)
                {
                    // Handle requests
                   
                    Task listenerTask = HandleIncomingConnections();
                   try{ listenerTask.GetAwaiter().GetResult();
                   }
                   catch (Exception ex)
                   {
                       log.Error(ex);
                   }
                }
            }
            catch(Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending GetContextAsync fail, which ends the handler and
        /// lets the StartHTTPServer loop exit.
        /// </summary>
        protected override void OnStop()
        {
            if (listener != null)
            {
                listener.Stop();
            }
        }



        /// <summary>
        /// Initialises the shared client, request builder and context on the first call only; later
        /// calls return immediately because client is no longer null.
        /// </summary>
        public static void ConnectToWellalia()
        {
            if (client == null)
            {
                client = new GenericServiceClient();
                var credentials = new Credentials("standard", "testuser", "YOUR_PASSWORD");
                credentials.Apply(client.ClientCredentials);

                request = new RequestBuilder();
                // The context created here is reused by every Get* method, which each add their
                // table selection to it before dispatching the shared request.
                context = request.AddContext();
                context.CompanyNo = 9999;
                context.CultureId = CultureId.English___United_Kingdom;
                context.UserName = "system";
                context.SiteId = "standard";
            }
        }

        /// <summary>
        /// Writes each pair as a quoted JSON string. Backslashes are doubled before quotes are
        /// escaped, so the backslash added for a quote is not doubled again: a value of a"b\c
        /// becomes "a\"b\\c". Keys are inserted unescaped, and a null value throws when Replace is
        /// called.
        /// </summary>
        public static string DictionaryToJson(Dictionary<string, string> dict)
        {
            var entries = dict.Select(d =>
                string.Format("\"{0}\": \"{1}\"", d.Key, d.Value.Replace("\\","\\\\").Replace("\"", "\\\"")));
            return "{" + string.Join(",", entries) + "}";
        }

        /// <summary>
        /// Inserts each value verbatim, so every value must already be valid JSON text; for
        /// example, {"a" -&gt; "[1,2]"} produces {"a": [1,2]}.
        /// </summary>
        public static string DictionaryToJsonLevel2(Dictionary<string, string> dict)
        {
            var entries = dict.Select(d =>
                string.Format("\"{0}\": {1}", d.Key, d.Value));
            return "{" + string.Join(",", entries) + "}";
        }

        /// <summary>
        /// Nests one level: each inner dictionary is serialised by DictionaryToJson, so {"7" -&gt;
        /// {"Name" -&gt; "X"}} becomes {"7": {"Name": "X"}}.
        /// </summary>
        public static string DictionaryToJsonDepth2(Dictionary<string, Dictionary<string, string>> dict)
        {
            var entries = dict.Select(d =>
                string.Format("\"{0}\": {1}", d.Key, DictionaryToJson(d.Value)));
            return "{" + string.Join(",", entries) + "}";
        }

        /// <summary>
        /// Selects the rows of table 65 where column 1480 is above zero and projects two columns.
        /// It maps the first column's number (as text) to the second column's string. It returns an
        /// empty dictionary when any operation in the dispatch failed, and a later row with the
        /// same number overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, string> GetAccounts()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            RowsSelection rs = context.UseTable(65).SelectRows();
            rs.IntegerColumnValue(1480, ComparisonOperator.IsGreater, 0);
            Projection proj = rs.Rows.ProjectColumns();
            proj.AddColumn(1480);
            proj.AddColumn(1482);

            ResponseReader reader = request.Dispatch(client);
            if (reader.AllSucceeded)
            {
                foreach (OperationResult op in reader.OperationResultDictionary.Values)
                {
                    if (op is ProjectionResult)
                    {
                        foreach (ResultRow row in (op as ProjectionResult).ResultSet.ResultRows)
                        {
                            dict[row.GetInt64Value(1480).ToString()] = row.GetStringValue(1482);
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Reads table 152, keeping rows where column 4045 is above zero. Each row becomes an inner
        /// dictionary with Number, Name and OrgNumber, stored under the same text as its Number
        /// value.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetCustomers()
        {
            Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();

            RowsSelection rs = context.UseTable(152).SelectRows();
            rs.IntegerColumnValue(4045, ComparisonOperator.IsGreater, 0);
            Projection proj = rs.Rows.ProjectColumns();
            proj.AddColumn(4045);
            proj.AddColumn(4029);
            proj.AddColumn(4053);

            ResponseReader reader = request.Dispatch(client);
            if (reader.AllSucceeded)
            {
                foreach (OperationResult op in reader.OperationResultDictionary.Values)
                {
                    if (op is ProjectionResult)
                    {
                        foreach (ResultRow row in (op as ProjectionResult).ResultSet.ResultRows)
                        {
                            Dictionary<string, string> read = new Dictionary<string, string>();
                            read["Number"] = row.GetInt64Value(4045).ToString();
                            read["Name"] = row.GetStringValue(4029);
                            read["OrgNumber"] = row.GetInt64Value(4053).ToString();

                            dict[row.GetInt64Value(4045).ToString()] = read;
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Same shape as GetCustomers on the same table, but it filters and keys by column 4046
        /// instead of 4045.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetSuppliers()
        {
            Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();

            RowsSelection rs = context.UseTable(152).SelectRows();
            rs.IntegerColumnValue(4046, ComparisonOperator.IsGreater, 0);
            Projection proj = rs.Rows.ProjectColumns();
            proj.AddColumn(4046);
            proj.AddColumn(4029);
            proj.AddColumn(4053);

            ResponseReader reader = request.Dispatch(client);
            if (reader.AllSucceeded)
            {
                foreach (OperationResult op in reader.OperationResultDictionary.Values)
                {
                    if (op is ProjectionResult)
                    {
                        foreach (ResultRow row in (op as ProjectionResult).ResultSet.ResultRows)
                        {
                            Dictionary<string, string> read = new Dictionary<string, string>();
                            read["Number"] = row.GetInt64Value(4046).ToString();
                            read["Name"] = row.GetStringValue(4029);
                            read["OrgNumber"] = row.GetInt64Value(4053).ToString();

                            dict[row.GetInt64Value(4046).ToString()] = read;
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Same table and pattern as GetCustomers, filtered and keyed by column 4047. The third
        /// value is read as a string into ExtId instead of a number into OrgNumber.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetEmployees()
        {
            Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();

            RowsSelection rs = context.UseTable(152).SelectRows();
            rs.IntegerColumnValue(4047, ComparisonOperator.IsGreater, 0);
            Projection proj = rs.Rows.ProjectColumns();
            proj.AddColumn(4047);
            proj.AddColumn(4029);
            proj.AddColumn(6415); // Ext. Id

            ResponseReader reader = request.Dispatch(client);
            if (reader.AllSucceeded)
            {
                foreach (OperationResult op in reader.OperationResultDictionary.Values)
                {
                    if (op is ProjectionResult)
                    {
                        foreach (ResultRow row in (op as ProjectionResult).ResultSet.ResultRows)
                        {
                            Dictionary<string, string> read = new Dictionary<string, string>();
							read["Number"] = row.GetInt64Value(4047).ToString();
                            read["Name"] = row.GetStringValue(4029);
                            read["ExtId"] = row.GetStringValue(6415);

                            dict[row.GetInt64Value(4047).ToString()] = read;
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Reads table 114, keeping rows where column 2578 is above zero, and keys rows by that
        /// column's string value. The outer-dictionary assignment is the last statement in the try,
        /// so a row appears only if all three reads succeed; any failing row is skipped without
        /// logging.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetProducts()
        {
            Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();

            RowsSelection rs = context.UseTable(114).SelectRows();
            rs.IntegerColumnValue(2578, ComparisonOperator.IsGreater, 0);
            Projection proj = rs.Rows.ProjectColumns();
            proj.AddColumn(2578);
            proj.AddColumn(2579);
            proj.AddColumn(6172);

            ResponseReader reader = request.Dispatch(client);
            if (reader.AllSucceeded)
            {
                foreach (OperationResult op in reader.OperationResultDictionary.Values)
                {
                    if (op is ProjectionResult)
                    {
                        foreach (ResultRow row in (op as ProjectionResult).ResultSet.ResultRows)
                        {
                            Dictionary<string, string> read = new Dictionary<string, string>();
                            try
                            {
                                read["Number"] = row.GetStringValue(2578);
                                read["Name"] = row.GetStringValue(2579);
                                read["price_unit"] = row.GetInt64Value(6172).ToString();
                                dict[row.GetStringValue(2578)] = read;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Reads table 68, keeping rows where column 1534 is above 1 (not 0 as in the other
        /// helpers), and keys each row by that column's number. A row is added only if all ten
        /// reads succeed; a failing read drops the whole row without logging.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetTransactions()
        {
            Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>();

            RowsSelection rs = context.UseTable(68).SelectRows();
            rs.IntegerColumnValue(1534, ComparisonOperator.IsGreater, 1);
            Projection proj = rs.Rows.ProjectColumns();
			proj.AddColumn(1535); // Account number
			proj.AddColumn(1545); // Text
			proj.AddColumn(1540); // Year
			proj.AddColumn(1549);
			proj.AddColumn(4642);
			proj.AddColumn(4641);
			proj.AddColumn(1537); // Transaction Number
			proj.AddColumn(1538); // Date
			proj.AddColumn(1534);
			proj.AddColumn(1546);
			proj.AddColumn(1548);
			proj.AddColumn(1565);
			proj.AddColumn(1567);
			proj.AddColumn(4947);

            ResponseReader reader = request.Dispatch(client);
            if (reader.AllSucceeded)
            {
                foreach (OperationResult op in reader.OperationResultDictionary.Values)
                {
                    if (op is ProjectionResult)
                    {
                        foreach (ResultRow row in (op as ProjectionResult).ResultSet.ResultRows)
                        {
                            Dictionary<string, string> read = new Dictionary<string, string>();
                            try
                            {
								read["Number"] = row.GetInt64Value(1537).ToString();
								read["AccountNo"] = row.GetInt64Value(1535).ToString();
                                read["Year"] = row.GetInt64Value(1540).ToString();
								read["VoucherDate"] = row.GetInt64Value(1538).ToString(); 
								// Amounts and dates are read as 64-bit integers and written out as
								// their decimal text.
								read["AmountInCurrency"] = row.GetInt64Value(1548).ToString(); // Amount in foreign currency
								read["ProductNo"] = row.GetInt64Value(1567).ToString();
								read["CustomerNo"] = row.GetInt64Value(1565).ToString();
								read["SupplierNo"] = row.GetInt64Value(4947).ToString();
								read["Text"] = row.GetStringValue(1545);
								read["CurrencyNo"] = row.GetInt64Value(1546).ToString();

                                dict[row.GetInt64Value(1534).ToString()] = read;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Standard ServiceBase disposal: the component container is released only on explicit
        /// disposal, not during finalisation.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name under which this ServiceBase instance identifies itself to the service
        /// controller.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "WellaliaVisma";
        }
    }
}
