/*
 * Runs a code check for the first file of the latest commit on a configured GitHub branch and
 * turns the findings into an HTML report. GetATCFiles reads the commit, hands the file name to
 * Program.GenerateCsrfToken and waits, then renders the shared listATC and fails on a priority 1
 * finding. The three HTTP steps form a chain: InvokeATCWorklist creates a worklist,
 * InvokeATCWorklistRun starts a run for one program in it, and InvokeATCWorklistOutput fetches the
 * result and appends every finding to listATC. Each step sends the caller's CSRF token and cookie,
 * and any failure is printed and rethrown up the chain.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Octokit;
using SAPATCApiInvoke;
using System.Xml;
using System.Linq;

namespace SAPATCApiInvoke
{
    public static class ATCUtility
    {
         /// <summary>
         /// Shared by every call in the process: InvokeATCWorklistOutput appends to it and
         /// GetATCFiles reads it. Nothing shown removes entries, so findings from all output calls
         /// in one process accumulate here.
         /// </summary>
         private static List<ATC> listATC = new List<ATC>();

        /// <summary>
        /// ipAddress is the server base URL that each configured path is appended to; filePath is
        /// the folder where ATC.md and ATC.html are written and read back; ghtoken authenticates
        /// the GitHub call. Every asynchronous step is blocked on with .Result or .Wait(), so the
        /// method returns only after the whole check finishes or throws.
        /// </summary>
        public static void GetATCFiles (string ipAddress, string filePath, string taskType,string ghtoken)
         {

             // The base address comes from the githubBaseAddress setting; Octokit sends the
             // product header as the User-Agent.
             GitHubClient client = new GitHubClient(new Octokit.ProductHeaderValue("SAP-DevOps"), new Uri(ConfigurationManager.AppSettings["githubBaseAddress"]));
             var tokenAuth = new Credentials(ghtoken);

             client.Credentials = tokenAuth;
             string repo = ConfigurationManager.AppSettings["repo"];
             string owner = ConfigurationManager.AppSettings["owner"];
             string branch = ConfigurationManager.AppSettings["branch"];
             string targetFile = ConfigurationManager.AppSettings["targetFileForATC"];
             // The branch is passed as the commit reference, so this reads the head commit of
             // that branch. .Result blocks until GitHub answers.
             GitHubCommit commitsData = client.Repository.Commit.Get(owner,repo,branch).Result;
             
             // Only the first changed file is checked: a commit touching three files checks
             // Files[0] alone. A commit with no files makes this index throw before anything is
             // sent.
             Console.WriteLine(commitsData.Files[0].Filename);
             
             // Blocks until this step finishes; .Wait() wraps any failure in an
             // AggregateException, so the report and priority check below do not run after a
             // failed step.
             Program.GenerateCsrfToken(ipAddress, filePath, commitsData.Files[0].Filename, taskType).Wait();
            // The report is written before the priority loop because the priority 1 email attaches
            // ATC.html from filePath; it is called even when the list is empty.
            GenerateATCHTML(listATC,filePath);
            foreach (var obj in listATC)
            {
                // Only priority 1 stops the run; findings with priority 2 or higher appear in the
                // table but let the method return normally.
                if(obj.atcPriority==1)
                {
                      // The mail names only the first priority 1 object found, and the throw right
                      // after means later priority 1 findings get no mail of their own. Wait()
                      // makes the mail finish, or its failure surface, before the run exception.
                      MailUtility.SendEmail("Priority 1 error is encountered in ATC for "+ obj.atcObjectName,"ATC.html",filePath).Wait();
                      throw new Exception("Priority 1 error encountered in ATC");
                }
            }
         }
  
 

        /// <summary>
        /// Step one of three: creates a worklist and passes its id on to the run step. Any
        /// exception, including a non-success status, is printed and rethrown, so the run fails.
        /// </summary>
        public static async Task InvokeATCWorklist(string ipAddress, string filePath, string fileName, string xCsrfToken, string cookieParam)
        {
            // The ATC2 setting is concatenated straight onto ipAddress, so one of the two must
            // supply the joining slash.
            string ATC2 = ConfigurationManager.AppSettings["ATC2"];
            try
            {
                using (var _httpClient = new HttpClient())
                {
                    // Basic credentials are user and password joined by a colon, ASCII-encoded and
                    // then Base64-encoded, as HTTP Basic authentication defines.
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", "<sap-user>", "<sap-password>"))));
                    _httpClient.DefaultRequestHeaders.Add("Accept", "*/*");
                    // The same token and cookie are passed down to the run and output steps, which
                    // send them again.
                    _httpClient.DefaultRequestHeaders.Add("x-csrf-token", xCsrfToken);
                    _httpClient.DefaultRequestHeaders.Add("Cookie", cookieParam);
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "Eclipse/4.14.0.v20191210-0610 (win32; x86_64; Java ) ADT/3.10.2");
                    _httpClient.DefaultRequestHeaders.Add("X-sap-adt-profiling", "server-time");
                    // The worklist is created by a POST with no body.
                    HttpContent ATC2RequestBody = null;
                    // .Result blocks the thread on the POST, unlike the awaited reads that follow.
                    using (var response = _httpClient.PostAsync(ipAddress + ATC2, ATC2RequestBody).Result)
                    {
                        Console.WriteLine("atc2: " + response?.ToString());
                        // Throws HttpRequestException on a non-success status; the catch prints
                        // and rethrows it.
                        response.EnsureSuccessStatusCode();
                        string responseBody = await response.Content.ReadAsStringAsync();
                        // GetValues throws if there is no Location header, and the catch below
                        // rethrows it.
                        string worklistId = response.Headers.GetValues("Location").FirstOrDefault();
                        // Keeps the text after the last slash, e.g. a Location ending in
                        // /worklists/42 gives 42. With no slash, LastIndexOf returns -1, so the
                        // whole string is kept.
                        worklistId = worklistId.Substring(worklistId.LastIndexOf('/') + 1);
                        // Awaited inside the using block, so this response stays undisposed until
                        // the run and output steps finish.
                        await InvokeATCWorklistRun(ipAddress, filePath, fileName, xCsrfToken, cookieParam, worklistId);

                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Step two: starts a check run for one program in the worklist and, once the server
        /// accepts it, calls the output step with the same worklist id.
        /// </summary>
        private static async Task InvokeATCWorklistRun(string ipAddress, string filePath, string fileName, string xCsrfToken, string cookieParam, string worklistId)
        {

            // worklistId is appended directly after the ATC3 path, so that setting must end where
            // the id belongs.
            string ATC3 = ConfigurationManager.AppSettings["ATC3"];
            try
            {
                using (var _httpClient = new HttpClient())
                {
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", "<sap-user>", "<sap-password>"))));
                    _httpClient.DefaultRequestHeaders.Add("Accept", "application/xml");
                    _httpClient.DefaultRequestHeaders.Add("x-csrf-token", xCsrfToken);
                    _httpClient.DefaultRequestHeaders.Add("Cookie", cookieParam);
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "Eclipse/4.14.0.v20191210-0610 (win32; x86_64; Java ) ADT/3.10.2");
                    _httpClient.DefaultRequestHeaders.Add("X-sap-adt-profiling", "server-time");
                    // Takes the third path segment, e.g. "a/b/ZREPORT" gives "ZREPORT". A path
                    // with fewer than three segments throws, and the catch rethrows it.
                    string modifiedFileName = fileName.Split('/')[2];
                    // The body names a single program by inserting the extracted name into its
                    // source URI, e.g. ZREPORT becomes
                    // /sap/bc/adt/programs/programs/ZREPORT/source/main; maximumVerdicts is fixed
                    // at 100.
                    StringContent ATC3RequestBody = new StringContent("<?xml version=\"1.0\" encoding=\"UTF-8\"?><atc:run maximumVerdicts=\"100\" xmlns:atc=\"http://www.sap.com/adt/atc\"><objectSets xmlns:adtcore=\"http://www.sap.com/adt/core\"><objectSet kind=\"inclusive\"><adtcore:objectReferences><adtcore:objectReference adtcore:uri=\"/sap/bc/adt/programs/programs/" + modifiedFileName + "/source/main\"/></adtcore:objectReferences></objectSet></objectSets></atc:run>");
                    using (var response = _httpClient.PostAsync(ipAddress + ATC3 + worklistId, ATC3RequestBody).Result)
                    {
                        Console.WriteLine("atc3: " + response?.ToString());
                        response.EnsureSuccessStatusCode();
                        string responseBody = await response.Content.ReadAsStringAsync();
                        // Reached only after EnsureSuccessStatusCode passes, so a rejected run
                        // never fetches findings.
                        await InvokeATCWorklistOutput(ipAddress, filePath, xCsrfToken, cookieParam, worklistId);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Step three: reads the worklist results, turns each finding element into an ATC object
        /// and appends it to listATC.
        /// </summary>
        private static async Task InvokeATCWorklistOutput(string ipAddress, string filePath, string xCsrfToken, string cookieParam, string worklistId)
        { 
            string ATC4 = ConfigurationManager.AppSettings["ATC4"];
            try
            {
                using (var _httpClient = new HttpClient())
                {
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", "<sap-user>", "<sap-password>"))));
                    _httpClient.DefaultRequestHeaders.Add("Accept", "application/atc.worklist.v1+xml");
                    _httpClient.DefaultRequestHeaders.Add("x-csrf-token", xCsrfToken);
                    _httpClient.DefaultRequestHeaders.Add("Cookie", cookieParam);
                    _httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "Eclipse/4.14.0.v20191210-0610 (win32; x86_64; Java ) ADT/3.10.2");
                    _httpClient.DefaultRequestHeaders.Add("X-sap-adt-profiling", "server-time");
                    // The query asks for the worklist without exempted findings, so they never
                    // reach the report or the priority check.
                    using (var response = _httpClient.GetAsync(ipAddress + ATC4 + worklistId + "?includeExemptedFindings=false").Result)
                    {
                        Console.WriteLine("atc4: " + response?.ToString());
                        response.EnsureSuccessStatusCode();
                        string responseBody = await response.Content.ReadAsStringAsync();
                        // The full XML is logged before parsing, so a response that fails to parse
                        // is still visible in the console.
                        Console.WriteLine("ATC4 - Response Body: " + responseBody);
                        XmlDocument xDoc = new XmlDocument();
                         // LoadXml throws XmlException on malformed text, which the catch
                         // rethrows.
                         xDoc.LoadXml(responseBody);
                       
                        // GetElementsByTagName matches the qualified name including the atcfinding
                        // prefix, so a response using another prefix for that namespace yields
                        // zero findings and adds nothing. The count is re-read on each pass.
                        for(int i=0;i<xDoc.GetElementsByTagName("atcfinding:finding").Count;i++)
                        {
                            ATC objATC = new ATC();
                             // Attributes are likewise looked up by their prefixed names.
                             var atcFinding = xDoc.GetElementsByTagName("atcfinding:finding")[i].Attributes;
                             // The finding's own URI.
                             string atcLink = atcFinding.GetNamedItem("adtcore:uri").Value;
                             objATC.atcFindingLink = atcLink;
                             // GetNamedItem returns null for a missing attribute, and .Value then
                             // throws; the catch below rethrows it, so the run fails.
                             string checkTitle = atcFinding.GetNamedItem("atcfinding:checkTitle").Value;
                             objATC.checkTitle = checkTitle;
                             string messageId = atcFinding.GetNamedItem("atcfinding:messageId").Value;
                             objATC.messageId = messageId;
                             string messageTitle = atcFinding.GetNamedItem("atcfinding:messageTitle").Value;
                             objATC.messageTitle = messageTitle;
                             string priority = atcFinding.GetNamedItem("atcfinding:priority").Value;
                             // A non-numeric priority throws FormatException, which fails the run
                             // the same way.
                             objATC.atcPriority = int.Parse(priority);
                             string atcObjectName = atcFinding.GetNamedItem("atcfinding:location").Value;
                             // Takes the seventh slash-separated part:
                             // /sap/bc/adt/programs/programs/zrep/source/main splits into an empty
                             // first part, then sap, bc, adt, programs, programs, zrep, so index 6
                             // is zrep. Fewer than seven parts throws, and the catch rethrows.
                             atcObjectName = atcObjectName.Split('/')[6];
                             // Upper-cased, so zrep is stored, shown and mailed as ZREP.
                             objATC.atcObjectName = atcObjectName.ToUpper();
                             // Only link, check title, message id, message title, priority and
                             // object name are set; the other ATC properties stay null or 0.
                             listATC.Add(objATC);
                        }
                        

                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Writes the findings twice into filePath: ATC.md holds the bare table markup and ATC.html
        /// wraps it in a full page with embedded CSS.
        /// </summary>
        private static void GenerateATCHTML(List<ATC> listATC,string filePath)
        {

                // Six header labels, one for each of the six selectors passed to ToHtmlTable
                // below, in the same order; the last label is priority while its value comes from
                // atcPriority.
                var atcProperties  =new List<string>()
                                {
                                    "atcObjectName",
                                    "atcFindingLink",
                                    "checkTitle",
                                    "messageId",
                                    "messageTitle",
                                    "priority"
                                };

                // Each entry targets one table position with inline styles or class names; Table,
                // Th and Td get two entries each and Tr one.
                var tableStyle = new List<EnumerableExtension.CustomTableStyle>{   
                                         new EnumerableExtension.CustomTableStyle
                                         {
                                           CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Table,
                                           
                                           InlineStyleValueList = new Dictionary<string, string>
                                           {
                                             {"font-family", "Comic Sans MS"},
                                             {"font-size", "15px"}
                                           } 
                                         },
                                         new EnumerableExtension.CustomTableStyle
                                         {
                                           CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Table,
                                          
                                           InlineStyleValueList = new Dictionary<string, string>
                                           {
                                             {"background-color", "white"}
                                           }
                                         },
                                         new EnumerableExtension.CustomTableStyle
                                         {
                                           CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Tr,
                                         
                                           InlineStyleValueList = new Dictionary<string, string>
                                           {
                                             {"color", "Black"},
                                             {"font-size", "10px"}
                                           }
                                         },
                                         new EnumerableExtension.CustomTableStyle
                                         {
                                           CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Th,
                                        
                                           ClassNameList = new List<string> { "normal", "underline" }
                                         },
                                         new EnumerableExtension.CustomTableStyle
                                         {
                                           CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Th,
                                        
                                           InlineStyleValueList = new Dictionary<string, string>
                                           {
                                               {"background-color", "white"}
                                           }
                                         },
        
                                         new EnumerableExtension.CustomTableStyle
                                         {
                                           CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Td,
  
                                           InlineStyleValueList = new Dictionary<string, string>
                                           {
                                               {"border", "1px solid black"}
                                           }
                                         },
                                        new EnumerableExtension.CustomTableStyle
                                                 {
                                                   CustomTableStylePosition = EnumerableExtension.CustomTableStylePosition.Td,
                                          
                                                   InlineStyleValueList = new Dictionary<string, string>
                                                   {
                                                     {"color", "black"},
                                                     {"font-size", "15px"}
                                                   }
                                                 }
                                     };

              // ToHtmlTable comes from EnumerableExtension; the selectors pick each column's value
              // from an ATC, in header order.
              var htmlTable = listATC.ToHtmlTable(atcProperties,tableStyle,
                                     atcObj => atcObj.atcObjectName,
                                     atcObj => atcObj.atcFindingLink,
                                     atcObj => atcObj.checkTitle,
                                     atcObj => atcObj.messageId, 
                                     atcObj  => atcObj.messageTitle,
                                     atcObj => atcObj.atcPriority);
            // ATC.md gets only the table markup, without the html, head and style wrapper built
            // below.
            File.WriteAllText(filePath+"/" + "ATC.md", htmlTable);
            // The embedded CSS collapses borders, sets full width, pads cells by 8px and shades
            // even rows, alongside the inline styles already in the table.
            string htmlPage = "<html " +
           "xmlns=\"http://www.w3.org/1999/xhtml\">" +
           "<head>" +
           "<style>table" +
           " {border-collapse: collapse;width: 100%;}th,td" +
           " {text-align: left;padding: 8px;}tr:nth-child(even){background-color: #f2f2f2;}table,th,td{border: 1px solid black;}</style>" +
           "</head>" +
           "<body>" +
           htmlTable +
           "</body>" +
            "</html>";
             // Resets filePath's attributes to Normal before ATC.html is written into it.
             File.SetAttributes(filePath, FileAttributes.Normal);
             // GetATCFiles attaches this file by the name ATC.html, so the two names must match.
             File.WriteAllText(filePath+"/ATC.html",htmlPage);

        }
    }
    }
