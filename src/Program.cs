using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace SAPATCApiInvoke
{
    /// <summary>
    /// The start the build pipeline runs: checks the latest Dev commit with ATC, then mails the
    /// developer to raise the pull request. A priority-1 finding throws out of GetATCFiles, so the
    /// run ends non-zero and that mail is not sent.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: SAPATCApiInvoke <sap-address> <report-folder> <task-type> <github-token>");
                return 1;
            }
            ATCUtility.GetATCFiles(args[0], args[1], args[2], args[3]);
            await MailUtility.SendEmail_PullReqNotification();
            return 0;
        }

        /// <summary>
        /// Fetches a CSRF token and its session cookie, then starts the task. Only "ATC" is known;
        /// another task type throws. A failed token request is only printed; the worklist step then
        /// fails.
        /// </summary>
        public static async Task GenerateCsrfToken(string ipAddress, string filePath, string fileName, string taskType)
        {
            string ATC1 = ConfigurationManager.AppSettings["ATC1"];
            string xCsrfToken = null;
            string cookieParam = null;
            try
            {
                using (var _httpClient = new HttpClient())
                {
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", "<sap-user>", "<sap-password>"))));
                    _httpClient.DefaultRequestHeaders.Add("x-csrf-token", "Fetch");
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "Eclipse/4.14.0.v20191210-0610 (win32; x86_64; Java ) ADT/3.10.2");
                    _httpClient.DefaultRequestHeaders.Add("X-sap-adt-profiling", "server-time");
                    using (var response = await _httpClient.GetAsync(ipAddress + ATC1))
                    {
                        Console.WriteLine("atc1: " + response?.ToString());
                        response.EnsureSuccessStatusCode();
                        xCsrfToken = response.Headers.GetValues("x-csrf-token").FirstOrDefault();
                        cookieParam = string.Join("; ", response.Headers.GetValues("Set-Cookie").Select(cookie => cookie.Split(';')[0]));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            if (taskType != "ATC")
            {
                throw new ArgumentException("Unknown task type: " + taskType);
            }
            await ATCUtility.InvokeATCWorklist(ipAddress, filePath, fileName, xCsrfToken, cookieParam);
        }
    }
}
