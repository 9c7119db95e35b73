/*
 * Carries failures from Jira HTTP calls as an exception. Its message is built either from a status
 * code plus the response body, or from a raw error response string, and an inner exception can be
 * attached.
 */
using System;
using System.Net;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin
{
    public class JiraApiException : Exception
    {
        public JiraApiException()
        {
        }

        public JiraApiException(Exception ex)
        {
        }

        public JiraApiException(HttpStatusCode statusCode, string responseContent) : base(CreateMessageFromResponse(statusCode, responseContent))
        {
        }

        public JiraApiException(HttpStatusCode statusCode, string responseContent, Exception innerException) : base(
            CreateMessageFromResponse(statusCode, responseContent), innerException)
        {
        }

        public JiraApiException(string jiraErrorResponse) : base(CreateMessageFromErrorResponse(jiraErrorResponse))
        {
        }

        /// <summary>
        /// Interpolating the enum writes its name, so status 404 with body {} yields status:
        /// NotFound, then a tab, then content:{}.
        /// </summary>
        private static string CreateMessageFromResponse(HttpStatusCode statusCode, string responseContent)
        {
            return $"status: {statusCode}\tcontent:{responseContent}";
        }

        private static string CreateMessageFromErrorResponse(string responseContent)
        {
            return "response:" + responseContent;
        }
    }
}
