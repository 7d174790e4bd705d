/*
 * One finding parsed from the worklist XML; ATCUtility fills a list of these, renders them into an
 * HTML table and fails the run on any with atcPriority 1.
 */
using System.Net.Http.Headers;
using Octokit;

namespace SAPATCApiInvoke
{
    public class ATC
    {

        public string checkTitle { get; set; }


        public string messageId { get; set; }


        public string messageTitle { get; set; }


        public string atcFindingLink { get; set; }


        public string atcObjectName { get; set; }

        public string atcObjectLink { get; set; }


        public string objectTypeId { get; set; }

        public string atcObjectLocation { get; set; }
        /// <summary>
        /// Parsed with int.Parse from the finding's priority attribute.
        /// </summary>
        public int atcPriority { get; set; }
        public string atcLinetxt { get; set; }
        public string atcColtxt { get; set; }

    }
}
