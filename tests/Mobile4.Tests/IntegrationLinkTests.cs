/*
 * Checks integration links end to end and through the parser. The first test logs in on a fresh
 * device. It then opens a wrapped link and several custom-scheme links, one after another. Each
 * should open a result list, a document or a workflow task, while a link to another server and an
 * unsupported type show their messages. The other tests call ParseIntegrationUrl directly on
 * equivalent link forms and on encrypted or incomplete links. The constants are the server path
 * and the cabinet and workflow ids the links are built from, so parsed values can be compared back
 * to them.
 */
using System;
using Mobile4.Droid.Localization;
using Mobile4.WebIntegration;
using Xunit;

namespace Mobile4.Tests
{
    public class IntegrationLinkTests
    {
        /// <summary>
        /// Host and path without a scheme, so both https and dwmobile links can be built from it.
        /// </summary>
        private const string Server = "localhost:5555/docserver";
        private const string Contracts = "f1c00000-0000-4000-8000-000000000001";
        private const string InvoiceApproval = "e1f00000-0000-4000-8000-000000000001";

        /// <summary>
        /// Opens a URL and then waits, as one command string; the tests chain steps inside one
        /// string with '|'.
        /// </summary>
        private static string Open(string url) => "open " + url + "|wait";

        [Fact]
        public void LinksOpenTheirListDocumentAndTaskFromAFreshStartAndInTheRunningApp()
        {
            string device = Phone.NewDevice();
            // The first run logs in and goes back to the home screen. The second run starts with
            // another back, so its first link opens with no activity on screen, as from a fresh
            // start.
            Phone.Run(device, Phone.LogInCommands, "back", "wait");

            var screens = Phone.Run(device,
                "back",
                Open("https://integration-links.example/mobile/?u=" + Uri.EscapeDataString(
                    "https://" + Server + "/Integration?type=VIEWER_AND_RESULT_LIST&resultList=d1a00000-0000-4000-8000-000000000002")),
                "back|wait",
                Open("dwmobile://" + Server + "/Integration?type=RESULT_VIEWER&fileCabinet=" + Contracts + "&docId=3"),
                "back|wait",
                Open("dwmobile://" + Server + "/Integration?type=WORKFLOW_TASK_INFO&workflowId=" + InvoiceApproval +
                    "&workflowInstanceId=b1000000-0000-4000-8000-000000000001&workflowTaskId=a1000000-0000-4000-8000-000000000001"),
                "back|wait",
                Open("https://peters.docuware.cloud/DocuWare/Platform/WebClient/Integration?type=RESULT_VIEWER&fileCabinet=" + Contracts + "&docId=3"),
                "button Close",
                Open("dwmobile://" + Server + "/Integration?type=WEB_BASKET&webBasket=b1"));

            // From the home screen (a fresh start): the result list.
            Assert.StartsWith("== (no activity", screens[1]);
            Assert.StartsWith("== ResultListActivity: Contracts list", screens[3]);
            Assert.Contains("\"Invoice 2024-117\"", screens[3]);
            // In the running app: the document in the viewer over its cabinet, the task over its workflow.
            Assert.StartsWith("== ViewerActivity", screens[7]);
            // Back from the viewer lands on the cabinet's own list, whose title ends right after
            // the cabinet name.
            Assert.StartsWith("== ResultListActivity: Contracts ==", screens[8]);
            Assert.StartsWith("== ViewerActivity", screens[11]);
            Assert.StartsWith("== ResultListActivity: Invoice approval", screens[12]);
            Assert.Contains(StringResources.integration_url_incorrect_account, screens[15]);
            Assert.Contains(StringResources.integration_url_not_supported, screens[18]);
        }

        /// <summary>
        /// Five forms of one link: plain https, custom scheme with and without the Integration
        /// path, and two wrappers whose u parameter holds the escaped server link. All must read as
        /// the same base URL, type, cabinet and document.
        /// </summary>
        [Theory]
        [InlineData("https://" + Server + "/Integration?type=RESULT_VIEWER&fileCabinet=" + Contracts + "&docId=3")]
        [InlineData("dwmobile://" + Server + "/Integration?type=RESULT_VIEWER&fileCabinet=" + Contracts + "&docId=3")]
        [InlineData("dwmobile://" + Server + "?type=RESULT_VIEWER&fileCabinet=" + Contracts + "&docId=3")]
        [InlineData("https://integration-links.example/mobile/?u=https%3A%2F%2Flocalhost%3A5555%2Fdocserver%2FIntegration%3Ftype%3DRESULT_VIEWER%26fileCabinet%3D" + Contracts + "%26docId%3D3")]
        [InlineData("https://integration-links.example/iosuniversal/?u=https%3A%2F%2Flocalhost%3A5555%2Fdocserver%3Ftype%3DRESULT_VIEWER%26fileCabinet%3D" + Contracts + "%26docId%3D3")]
        public void WrappedCustomSchemeAndLegacyFormsReadAsTheServersLink(string url)
        {
            IntegrationURL link = url.ParseIntegrationUrl();

            // The dwmobile forms also yield an https base URL.
            Assert.Equal("https://localhost:5555/docserver", link.ParsedUrl.BaseUrl);
            Assert.Equal(IntegrationURL.IntegrationURLType.ViewerFCandDocId, link.Type);
            Assert.Equal(Guid.Parse(Contracts), link.FileCabinetGuid);
            Assert.Equal("3", link.DocId);
        }

        [Fact]
        public void EncryptedAndUnreadableLinksGiveTheirMessages()
        {
            // A link with only an encrypted parameter gets the encryption message. A RESULT_VIEWER
            // link without cabinet and document, and a bare scheme, both get the parse-error
            // message.
            Assert.Equal(StringResources.integration_url_encryption_not_supported, Assert.Throws<IntegrationURLException>(
                () => ("https://" + Server + "/Integration?encrypted=QmFzZTY0").ParseIntegrationUrl()).Message);
            Assert.Equal(StringResources.integration_url_parse_error, Assert.Throws<IntegrationURLException>(
                () => ("https://" + Server + "/Integration?type=RESULT_VIEWER").ParseIntegrationUrl()).Message);
            Assert.Equal(StringResources.integration_url_parse_error, Assert.Throws<IntegrationURLException>(
                () => "dwmobile:".ParseIntegrationUrl()).Message);
        }
    }
}
